using Frontline.Core.Sim;

namespace Frontline.Game.Ui
{
    /// <summary>Icons for battalion and equipment types and the emblem of a division.</summary>
    public static class UnitIcons
    {
        /// <summary>Indexed by BattalionType.</summary>
        public static readonly IconAtlas.Icon[] Battalion =
        {
            IconAtlas.Icon.Infantry, IconAtlas.Icon.MechInf, IconAtlas.Icon.Tank, IconAtlas.Icon.Artillery,
            IconAtlas.Icon.Shield, IconAtlas.Icon.Recon, IconAtlas.Icon.Engineer,
        };

        /// <summary>Indexed by EquipmentType.</summary>
        public static readonly IconAtlas.Icon[] Equipment =
        {
            IconAtlas.Icon.Equipment, IconAtlas.Icon.MechInf, IconAtlas.Icon.Tank, IconAtlas.Icon.Artillery,
            IconAtlas.Icon.Shield, IconAtlas.Icon.Recon, IconAtlas.Icon.Drone, IconAtlas.Icon.Missile,
            IconAtlas.Icon.Ballistic, IconAtlas.Icon.SamShort, IconAtlas.Icon.Fighter, IconAtlas.Icon.Attack,
            IconAtlas.Icon.Bomber, IconAtlas.Icon.ReconPlane,
        };

        /// <summary>The icon of the most numerous battalion type (the first on a tie); an empty division gets the generic one.</summary>
        public static IconAtlas.Icon ForCounts(int[] battalions)
        {
            int best = -1;
            for (int i = 0; i < battalions.Length && i < Battalion.Length; i++)
                if (battalions[i] > 0 && (best < 0 || battalions[i] > battalions[best])) best = i;
            return best < 0 ? IconAtlas.Icon.Division : Battalion[best];
        }

        public static IconAtlas.Icon ForUnit(Unit u) =>
            u.Template != null ? ForCounts(u.Template.Battalions) : IconAtlas.Icon.Division;
    }
}
