/*
 * Holds the pairwise diplomatic state of all realms in square arrays indexed by country id: war,
 * truce or peace, alliances, a relation score, non-aggression deadlines, truce start ticks, a war
 * record and an optional morale bonus. Every setter in Diplomacy writes both cells [a, b] and [b,
 * a], so each matrix stays symmetric and readers may pass the pair in either order. Status changes
 * go through SetStatus, which keeps the war and truce pair counts in step and bumps Version.
 * Alliance changes bump Version too, but relation and non-aggression changes don't, so callers use
 * Touch for those. Ceasefire only turns war into truce, MakePeace ends either, and only MakePeace
 * drops the WarRecord.
 */
using System;
using Frontline.Core.Geometry;
using Frontline.Core.Save;
using Frontline.Core.World;

namespace Frontline.Core.Sim
{
    // War gains/losses of the current war between a pair.
    public sealed class WarRecord
    {
        /// <summary>
        /// When DeclareWar builds the record, A holds the lower country id and B the higher,
        /// whichever side declared.
        /// </summary>
        public CountryId A { get; internal set; }
        public CountryId B { get; internal set; }
        public CountryId Initiator { get; internal set; }
        public long StartTick { get; internal set; }
        public double LossesA { get; internal set; }
        public double LossesB { get; internal set; }

        // Each side's strength at the outbreak.
        public double StartStrengthA { get; internal set; }
        public double StartStrengthB { get; internal set; }

        /// <summary>
        /// Only A is tested, so any id other than A, not just B, reads B's figures; callers pass
        /// one of the two sides.
        /// </summary>
        public double LossesOf(CountryId x)
        {
            return x == A ? LossesA : LossesB;
        }

        public double StartStrengthOf(CountryId x)
        {
            return x == A ? StartStrengthA : StartStrengthB;
        }

        /// <summary>
        /// Unlike the readers, an id that is neither A nor B is ignored, so its losses are dropped.
        /// </summary>
        internal void AddLoss(CountryId x, double amount)
        {
            if (x == A) LossesA += amount;
            else if (x == B) LossesB += amount;
        }
    }

    // Relations between the realms: war / truce, alliance, and a score.
    public sealed class Diplomacy
    {
        private readonly int _n;
        /// <summary>
        /// Each matrix is n × n and indexed [a, b]; the diagonal is never written because Valid
        /// rejects a == b.
        /// </summary>
        private readonly PairStatus[,] _status;
        private readonly bool[,] _allied;
        private readonly double[,] _relation;
        private readonly long[,] _nap;        // non-aggression until tick
        private readonly long[,] _truceSince; // since tick (continued after a truce)
        /// <summary>
        /// Both cells of a pair point at the same WarRecord object, so losses added through either
        /// order are seen through both.
        /// </summary>
        private readonly WarRecord[,] _record;
        /// <summary>
        /// Left null until AddBonus first runs; every reader treats null as a zero bonus.
        /// </summary>
        [SaveSince(7)]
        private double[,] _bonus;            // saved since version 7: the wartime leader's morale

        /// <summary>
        /// Counts unordered pairs, not cells, because SetStatus changes it once per pair.
        /// </summary>
        private int _warCount;
        private int _truceCount;

        // Render cache can ask whether diplomacy changed without scanning the map.
        public int Version { get; private set; }

        public Diplomacy(int countryCount)
        {
            _n = countryCount;
            _status = new PairStatus[countryCount, countryCount];
            _allied = new bool[countryCount, countryCount];
            _relation = new double[countryCount, countryCount];
            _nap = new long[countryCount, countryCount];
            _truceSince = new long[countryCount, countryCount];
            _record = new WarRecord[countryCount, countryCount];
        }

        public int CountryCount { get { return _n; } }

        private bool Valid(CountryId a, CountryId b)
        {
            // Both ids must lie in 0..n−1 and differ; on an invalid pair the readers return peace,
            // no alliance, zero scores or a null record.
            return a.Value >= 0 && b.Value >= 0 && a.Value < _n && b.Value < _n && a != b;
        }

        // Returns true when war (not a truce) exists.
        public bool AnyWar { get { return _warCount > 0; } }

        // Anything at all outstanding, fighting or a truce.
        public bool AnyConflict { get { return _warCount > 0 || _truceCount > 0; } }

        public bool AtWar(CountryId a, CountryId b)
        {
            if (a.Value < 0 || b.Value < 0 || a == b) return false;
            return _status[a.Value, b.Value] == PairStatus.War;
        }

        public bool InTruce(CountryId a, CountryId b)
        {
            if (a.Value < 0 || b.Value < 0 || a == b) return false;
            return _status[a.Value, b.Value] == PairStatus.Truce;
        }

        public PairStatus Status(CountryId a, CountryId b)
        {
            if (!Valid(a, b)) return PairStatus.Peace;
            return _status[a.Value, b.Value];
        }

        public bool Allied(CountryId a, CountryId b)
        {
            return Valid(a, b) && _allied[a.Value, b.Value];
        }

        // The score shown: the relation plus the wartime leader's morale.
        public double Relation(CountryId a, CountryId b)
        {
            if (!Valid(a, b)) return 0;
            // Example: a stored relation of 85 with a bonus of 10 shows 95; a stored 95 with the
            // same bonus is capped at 100.
            return Math.Max(-100, Math.Min(100, _relation[a.Value, b.Value] + Bonus(a, b)));
        }

        // The diplomatic score alone — what the AI weighs.
        public double BaseRelation(CountryId a, CountryId b)
        {
            if (!Valid(a, b)) return 0;
            return _relation[a.Value, b.Value];
        }

        // The morale bonus of a fresh wartime leader.
        public double Bonus(CountryId a, CountryId b)
        {
            if (_bonus == null || !Valid(a, b)) return 0;
            return _bonus[a.Value, b.Value];
        }

        internal void AddBonus(CountryId a, CountryId b, double delta)
        {
            if (!Valid(a, b)) return;
            // Allocated on first use, so a game that never grants a bonus carries no bonus matrix.
            if (_bonus == null) _bonus = new double[_n, _n];
            _bonus[a.Value, b.Value] += delta;
            _bonus[b.Value, a.Value] += delta;
        }

        public long NonAggressionUntil(CountryId a, CountryId b)
        {
            if (!Valid(a, b)) return 0;
            return _nap[a.Value, b.Value];
        }

        public WarRecord War(CountryId a, CountryId b)
        {
            if (!Valid(a, b)) return null;
            return _record[a.Value, b.Value];
        }

        internal long TruceSince(CountryId a, CountryId b)
        {
            if (!Valid(a, b)) return 0;
            return _truceSince[a.Value, b.Value];
        }

        // Keeps the count of pairs in each state in step with the truth.
        private void SetStatus(CountryId a, CountryId b, PairStatus status)
        {
            // Returning early on an unchanged state stops the counts from being changed twice and
            // leaves Version untouched.
            PairStatus was = _status[a.Value, b.Value];
            if (was == status) return;
            if (was == PairStatus.War) _warCount--;
            if (was == PairStatus.Truce) _truceCount--;
            if (status == PairStatus.War) _warCount++;
            if (status == PairStatus.Truce) _truceCount++;
            _status[a.Value, b.Value] = status;
            _status[b.Value, a.Value] = status;
            Version++;
        }

        internal void DeclareWar(CountryId a, CountryId b, WarRecord record = null)
        {
            if (!Valid(a, b)) return;
            if (_status[a.Value, b.Value] == PairStatus.War) return;
            // A record left over from a truce is kept, so a war resumed after a ceasefire
            // continues the same losses, start strengths and initiator; a passed-in record is then
            // ignored.
            if (_record[a.Value, b.Value] == null)
            {
                // A 'provoke a war' has already chosen the aggressor.
                var rec = record ?? new WarRecord
                {
                    A = a.Value < b.Value ? a : b,
                    B = a.Value < b.Value ? b : a,
                    Initiator = a
                };
                _record[a.Value, b.Value] = rec;
                _record[b.Value, a.Value] = rec;
            }
            SetStatus(a, b, PairStatus.War);
        }

        internal void Ceasefire(CountryId a, CountryId b, long tick = 0)
        {
            // Only a war can become a truce; the record stays for a later resumption or for
            // MakePeace.
            if (!Valid(a, b) || _status[a.Value, b.Value] != PairStatus.War) return;
            _truceSince[a.Value, b.Value] = tick;
            _truceSince[b.Value, a.Value] = tick;
            SetStatus(a, b, PairStatus.Truce);
        }

        internal void MakePeace(CountryId a, CountryId b)
        {
            if (!Valid(a, b)) return;
            _record[a.Value, b.Value] = null;
            _record[b.Value, a.Value] = null;
            // The record is cleared even when the pair is already at peace.
            if (_status[a.Value, b.Value] != PairStatus.Peace) SetStatus(a, b, PairStatus.Peace);
        }

        internal void SetAllied(CountryId a, CountryId b, bool allied)
        {
            if (!Valid(a, b) || _allied[a.Value, b.Value] == allied) return;
            _allied[a.Value, b.Value] = allied;
            _allied[b.Value, a.Value] = allied;
            Version++;
        }

        internal void SetRelation(CountryId a, CountryId b, double value)
        {
            if (!Valid(a, b)) return;
            // Storing the clamped target minus the current bonus makes Relation return the target:
            // with a bonus of 10, setting 95 stores 85.
            double stored = Math.Max(-100, Math.Min(100, value)) - Bonus(a, b);
            _relation[a.Value, b.Value] = stored;
            _relation[b.Value, a.Value] = stored;
        }

        internal void AddRelation(CountryId a, CountryId b, double delta)
        {
            // Works from the shown score, bonus included: a delta of 5 on a shown 95 with a bonus
            // of 10 stores 90, and Relation then shows 100.
            SetRelation(a, b, Relation(a, b) + delta);
        }

        internal void SetNonAggression(CountryId a, CountryId b, long untilTick)
        {
            if (!Valid(a, b)) return;
            // Overwrites any earlier deadline, even a later one.
            _nap[a.Value, b.Value] = untilTick;
            _nap[b.Value, a.Value] = untilTick;
        }

        // Lets callers mark a change made outside this class.
        internal void Touch()
        {
            Version++;
        }
    }
}
