/*
 * Describes a power line between two node ids, with its path geometry, a destroyed flag and an
 * internal array of points named Samples.
 */
using Clipper2Lib;
namespace Frontline.Core.Sim {
    public sealed class PowerLine {
        internal Point64[] Samples;
        public int Id { get; internal set; }
        public int NodeA { get; internal set; }
        public int NodeB { get; internal set; }
        public Path64 Line { get; internal set; }
        public bool Destroyed { get; internal set; }
    }
}
