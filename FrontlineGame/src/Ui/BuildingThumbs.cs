using Frontline.Core.Sim;
using UnityEngine;

namespace Frontline.Game.Ui
{
    /// <summary>
    /// Thumbnails of buildings for the construction dock. This build has no model renderer to bake
    /// pictures with, so a thumbnail is the building's own procedural icon.
    /// </summary>
    public static class BuildingThumbs
    {
        public const string RenderPath = "IconAtlas";

        /// <summary>Icons are drawn on demand, so every thumbnail is available at once.</summary>
        public static bool Ready => true;

        public static Sprite Get(BuildingType t) => IconAtlas.Get(BuildingFacts.IconOf(t));

        /// <summary>The thumbnail the dock shows; an icon has no view angle or frame to match.</summary>
        public static Sprite ProofBake(BuildingType t, float yaw, float fovScale, int width, int height) => Get(t);
    }
}
