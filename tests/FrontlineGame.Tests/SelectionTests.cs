/*
 * Checks, in the running match, box selection with the mouse and the drawing of a demilitarised
 * strip once a treaty with one is signed. Both tests start from the same MatchTests.Running and
 * step StandIn frames directly. The box test drags across the whole screen after fitting the map,
 * then presses Escape. The treaty test first checks that no strip is drawn, then signs treaties
 * until one holds a strip.
 */
using System.Linq;
using Frontline.Core.Sim;
using Frontline.Core.World;
using UnityEngine;
using Xunit;

namespace Frontline.Game.Tests
{
    /// <summary>Box selection and the treaty overlay, in the match that MatchTests boots.</summary>
    public class SelectionTests
    {
        // The stand-in boots once per process, so the game MatchTests started is shared.
        static GameController Running() => MatchTests.Running();

        static void Frames(int n)
        {
            for (int i = 0; i < n; i++) StandIn.Frame();
        }

        [Fact]
        public void ABoxTakesOnlyThePlayersUnitsAndEscapeClearsItBeforeThePauseMenu()
        {
            GameController game = Running();
            // FitAll puts the whole map on screen, so the box below covers every unit.
            Object.FindFirstObjectByType<CameraController>().FitAll();
            UnitSelection selection = Object.FindFirstObjectByType<UnitSelection>();
            Frames(2);
            // The box runs from two pixels inside one corner to two pixels inside the opposite
            // corner.
            StandIn.MoveMouse(new Vector2(2, 2));
            StandIn.MouseDown(0);
            Frames(1);
            StandIn.MoveMouse(new Vector2(Screen.width - 2, Screen.height - 2));
            StandIn.MouseUp(0);
            Frames(2);
            CountryId me = new CountryId(game.PlayerCountry);
            // Both sides are ordered by unit id, so only membership is compared: every living unit
            // of the player and no other unit.
            Assert.Equal(game.Sim.Units.Where(u => u.Owner == me && !u.Destroyed).OrderBy(u => u.Id.Value),
                selection.Selected.OrderBy(u => u.Id.Value));

            // The first Escape only clears the selection; the pause menu stays closed.
            StandIn.PressKey("escape");
            Frames(2);
            Assert.Empty(selection.Selected);
            Assert.False(MenuSystem.Instance.Open);
        }

        [Fact]
        public void ASignedDemilitarisedZoneIsDrawn()
        {
            GameController game = Running();
            Simulation sim = game.Sim;
            TreatyOverlay overlay = Object.FindFirstObjectByType<TreatyOverlay>();
            CountryId me = new CountryId(game.PlayerCountry);
            Frames(1);
            // No strip is drawn before any treaty has one.
            Assert.Equal(0, overlay.DmzVertices);
            // Only a neighbour gives up a strip along a shared border.
            for (int c = 0; c < sim.World.Countries.Count && !sim.Treaties.Any(t => t.HasDmz); c++)
            {
                if (c == me.Value) continue;
                sim.DeclareWar(me, new CountryId(c), true);
                Treaty treaty = sim.NewTreaty(me, new CountryId(c), TreatyPreset.RecognizeLine);
                treaty.DmzOnA = treaty.DmzOnB = true;
                sim.SignTreaty(treaty);
            }
            Frames(1);
            // One frame later the overlay holds vertices for the strip.
            Assert.True(overlay.DmzVertices > 0);
        }
    }
}
