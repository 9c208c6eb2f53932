using Frontline.Core.Geometry;
using Frontline.Core.World;

namespace Frontline.Core.Sim
{
    // A modifier of one realm's opinion of another.
    public sealed class OpinionMod
    {
        public CountryId A { get; internal set; }
        public CountryId B { get; internal set; }
        public OpinionKind Kind { get; internal set; }
        public double Value { get; internal set; }
        /// <summary>
        /// 0 means permanent, so expiry checks have to treat 0 as never expiring.
        /// </summary>
        public long ExpiresTick { get; internal set; } // 0 means forever
    }

    public sealed class Pact
    {
        public PactKind Kind { get; internal set; }
        public CountryId A { get; internal set; }
        public CountryId B { get; internal set; }
        public long SinceTick { get; internal set; }
        /// <summary>
        /// 0 means permanent.
        /// </summary>
        public long UntilTick { get; internal set; } // 0 means forever
        public double AmountPerDay { get; internal set; }
    }

    // A spy network of one realm against another.
    public sealed class SpyNetwork
    {
        public CountryId Owner { get; internal set; }
        public CountryId Target { get; internal set; }
        public double Level { get; internal set; }
        public int Funding { get; internal set; }
    }

    // An active scheme against a target.
    public sealed class Scheme
    {
        public int Id { get; internal set; }
        public CountryId Owner { get; internal set; }
        public CountryId Target { get; internal set; }
        public SchemeKind Kind { get; internal set; }
        public long StartTick { get; internal set; }
        public long EndTick { get; internal set; }
    }

    // A discovered secret of a target on which blackmail can be worked.
    public sealed class Secret
    {
        public int Id { get; internal set; }
        public CountryId Holder { get; internal set; }
        public CountryId Target { get; internal set; }
        /// <summary>
        /// 0 marks a secret about the state rather than about a ruler.
        /// </summary>
        public int Character { get; internal set; } // the ruler-ID it concerns; 0 = the state
        public SecretKind Kind { get; internal set; }
        public long FoundTick { get; internal set; }
        public bool Demanded { get; internal set; }
    }

    // A piece of knowledge that can be used against a ruler.
    public sealed class Hook
    {
        public CountryId Holder { get; internal set; }
        public CountryId Target { get; internal set; }
        public int Character { get; internal set; } // the ruler-ID it concerns
    }

    // A claim of one realm on another, held until a tick.
    public sealed class Claim
    {
        public CountryId Holder { get; internal set; }
        public CountryId Target { get; internal set; }
        public long UntilTick { get; internal set; }
    }
}
