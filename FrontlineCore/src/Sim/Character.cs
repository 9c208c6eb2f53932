using System.Collections.Generic;
using Frontline.Core.World;

namespace Frontline.Core.Sim
{
    /// Peace layer lives beside the wartime model. Characters refer to each other by
    /// index, never by reference.
    public sealed class Character
    {
        /// <summary>
        /// Indexes into CourtState.Characters are what Father, Mother, Spouse and the Realm seats
        /// store, so this value is the one to match against them.
        /// </summary>
        public int Id { get; internal set; }
        public string Name { get; internal set; }
        public string Dynasty { get; internal set; }
        public bool Female { get; internal set; }
        public long BirthTick { get; internal set; }
        /// <summary>
        /// -1 means no known father; Mother and Spouse use the same -1 for none.
        /// </summary>
        public int Father { get; internal set; } = -1;
        public int Mother { get; internal set; } = -1;
        public int Spouse { get; internal set; } = -1;
        /// Where the character stands in the world.
        public CountryId Country { get; internal set; }
        /// Their realm of birth.
        public CountryId Origin { get; internal set; }
        /// Five values in Skill order.
        public int[] Skills { get; } = new int[RealmRules.SkillCount];
        /// <summary>
        /// Duplicates are not prevented here, and each entry's skill deltas from
        /// RealmRules.TraitSkill add up separately.
        /// </summary>
        public List<Trait> Traits { get; } = new List<Trait>();
        public bool Alive { get; internal set; } = true;
        public long DeathTick { get; internal set; }
        /// <summary>
        /// Meaningful only once Alive is false; DeathTick is the same.
        /// </summary>
        public DeathCause Cause { get; internal set; }
        /// "Name Dynasty" with the feminized surname — the one form UI shows.
        public string FullName { get { return Name + " " + RealmRules.DynastyForm(Dynasty, Female); } }
    }

    public sealed class Realm
    {
        /// <summary>
        /// -1 means the throne is empty; DesignatedHeir uses the same -1 for no heir.
        /// </summary>
        public int Ruler { get; internal set; } = -1;
        public Government Government { get; internal set; }
        /// The four seats; -1 for anyone still to be appointed.
        public int[] Council { get; } = new[] { -1, -1, -1, -1 };
        public int DesignatedHeir { get; internal set; } = -1;
        public List<int> Court { get; } = new List<int>();
        /// <summary>
        /// Starts at 60, but RealmRules.LegitimacyCap limits an oligarchy to 80 and everyone else
        /// to 100.
        /// </summary>
        public double Legitimacy { get; internal set; } = 60;
        public double Stability { get; internal set; } = 60;
        public int CounterIntel { get; internal set; }
        public long RulerSince { get; internal set; }
        /// <summary>
        /// In ticks, like the cooldowns below; a term lasts ElectionYears × TicksPerYear.
        /// </summary>
        public long NextElection { get; internal set; }
        /// <summary>
        /// Compared with RealmRules.MaxTerms, which is 2.
        /// </summary>
        public int Terms { get; internal set; }
        /// -1 nobody yet.
        public int Endorsed { get; internal set; } = -1;
        public long ReformCooldownUntil { get; internal set; }
        public long AddressCooldownUntil { get; internal set; }
        public int RulersSoFar { get; internal set; }
    }

    /// All peace-layer state.
    public sealed class CourtState
    {
        /// <summary>
        /// Every int character reference in the peace layer is read against this list.
        /// </summary>
        public List<Character> Characters { get; } = new List<Character>();
        public List<Realm> Realms { get; } = new List<Realm>();
        public List<OpinionMod> Opinions { get; } = new List<OpinionMod>();
        public List<Pact> Pacts { get; } = new List<Pact>();
        public List<SpyNetwork> Networks { get; } = new List<SpyNetwork>();
        public List<Scheme> Schemes { get; } = new List<Scheme>();
        public List<Secret> Secrets { get; } = new List<Secret>();
        public List<Hook> Hooks { get; } = new List<Hook>();
        public List<Claim> Claims { get; } = new List<Claim>();
        /// <summary>
        /// Starts at 1, so no issued id is 0 and none collides with the -1 for none.
        /// </summary>
        public int NextId { get; internal set; } = 1;
    }
}
