/*
 * Holds one game event: its text, its category, the time and sim tick it was created, and an
 * optional map position.
 */
using UnityEngine;

namespace Frontline.Game
{
    public enum GameEventCategory { War, Diplomacy, Economy, Air, Construction, Casualty, Capture, ProvinceBroken, Broadcast, Ai, Attack, AttackFoiled, UnitSpotted }

    public sealed class GameEvent
    {
        public string Text;
        public GameEventCategory Category;
        public float Born;
        public long Tick;
        public Vector2 Position;
        /// <summary>
        /// Position is meaningful only when this is true.
        /// </summary>
        public bool HasPosition;
    }
}
