using Clipper2Lib;

namespace Frontline.Core.Sim
{
    /// <summary>One interception attempt: where it was fired from, where it met its target, and whether it killed.</summary>
    public struct Interception
    {
        /// <summary>
        /// The simulation tick of the attempt.
        /// </summary>
        public long Tick;
        public Point64 From;
        public Point64 At;
        public bool Kill;
    }
}
