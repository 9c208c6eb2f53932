/*
 * Two end-to-end tests each start a fresh seed-41 match through Session as country 0, drive the UI
 * only through the player's command lines, and then check both the screen texts and the
 * simulation's state. The first allies with country 1, has country 2 declare war, opens the treaty
 * editor and checks its district mesh and camera framing, then signs a coalition peace with a
 * demilitarised zone. The second declares war on country 1, launches three cruise missiles at one
 * of its factories from the F5 panel, and runs the clock until every salvo finishes to see the hit
 * reported.
 */
using System.Globalization;
using System.Linq;
using Clipper2Lib;
using Frontline.Core.Sim;
using Frontline.Core.World;
using Frontline.Game.Ui;
using UnityEngine;
using Xunit;

namespace Frontline.Game.Tests
{
    /// <summary>The peace treaty editor and the F5 strike panel, worked from the player's input.</summary>
    public class TreatyStrikeJobTests
    {
        static string Name(GameController game, int country) => game.Sim.World.Countries[country].Name;

        /// <summary>Left-clicks the first shown toggle under a parent of that name, at its place on the screen.</summary>
        static void ClickToggle(string parent)
        {
            // Only active objects are searched, so the first toggle whose parent has that name
            // wins, and First throws if none is shown.
            UiShape toggle = Object.FindObjectsByType<UiShape>(FindObjectsSortMode.None)
                .First(s => s.name == "Toggle" && s.transform.parent.name == parent);
            Vector2 at = StandIn.ScreenCenter(toggle.gameObject);
            // Invariant culture keeps a decimal point in the coordinates whatever the machine's
            // locale, so the command line splits and parses as expected.
            Session.Run(string.Format(CultureInfo.InvariantCulture, "lclick {0} {1}", at.x, at.y));
        }

        [Fact]
        public void ACoalitionPeaceWithADemilitarisedZoneIsSignedFromTheEditor()
        {
            GameController game = Session.NewGame(41, 0);
            CountryId me = new CountryId(0), ally = new CountryId(1), enemy = new CountryId(2);
            // The HUD's panels come up a few frames after the match.
            Session.Run("frames 5", "click " + Name(game, 1), "click Предложить союз", "key escape");
            // The enemy attacks; the ally is called to arms against it.
            game.Sim.DeclareWar(enemy, me);
            // The wait gives the editor time to build its district mesh, which the next assertion
            // requires to have vertices.
            Session.Run("frames 2", "click " + Name(game, 2), "click Мирный договор…", "frames 20");
            GameObject districts = GameObject.Find("TreatyDistricts");
            Assert.True(districts.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);

            // A clicked district row brings that district into view, left of the editor.
            Rect64 bounds = Clipper.GetBounds(game.Sim.NewTreaty(me, enemy, TreatyPreset.StatusQuo).Districts[0].Area);
            Vector3 centre = MapCoords.ToUnity3(bounds.MidPoint());
            CameraController camera = Object.FindFirstObjectByType<CameraController>();
            Vector2 row = StandIn.ScreenCenter(GameObject.Find("District 0"));
            Session.Run(string.Format(CultureInfo.InvariantCulture, "lclick {0} {1}", row.x, row.y));
            Vector3 seen = camera.WorldToScreen(centre);
            // The point must fall left of the editor, whose width is 796 times the UI scale, and
            // at the vertical middle within one unit.
            Assert.InRange(seen.x, 0f, Screen.width - 796f * UiScale.Current);
            Assert.Equal(Screen.height / 2f, seen.y, 1f);

            ClickToggle("Body");
            Assert.Contains("Коалиционный мир · с нами: " + Name(game, 1), Session.Screen());
            Session.Run("click Спросить их условия");
            ClickToggle("Clauses"); // ДМЗ у нас
            Session.Run("click Предложить", "frames 5");

            Assert.Contains("Мирный договор подписан", Session.Screen());
            Assert.Equal(PairStatus.Peace, game.Sim.Diplomacy.Status(me, enemy));
            Assert.Equal(PairStatus.Peace, game.Sim.Diplomacy.Status(ally, enemy));
            // Assert.Single fails if more than one treaty was made, even though two pairs made
            // peace.
            ActiveTreaty signed = Assert.Single(game.Sim.Treaties);
            Assert.True(signed.HasDmz);
            // Signing closes the editor, leaving its district mesh inactive, while the overlay now
            // holds DMZ vertices.
            Assert.False(districts.activeSelf);
            Assert.True(Object.FindFirstObjectByType<TreatyOverlay>().DmzVertices > 0);
        }

        [Fact]
        public void ACruiseMissileStrikeOnAPickedFactoryHitsIt()
        {
            GameController game = Session.NewGame(41, 0);
            CountryId me = new CountryId(0);
            Session.Run("frames 5", "click " + Name(game, 1), "click Объявить войну", "key escape");
            // Only a factory of country 1 that one of the player's sites can reach by cruise
            // missile qualifies; First throws if the seed gives none.
            Building factory = game.Sim.Buildings.First(b => b.Owner.Value == 1 && b.Type == BuildingType.Factory
                && game.Sim.FindLaunchSite(me, b.Position, StrikeWeapon.Cruise, out _, out _, out _));
            // The factory to the left of the strike window, which covers the middle of the screen.
            CameraController cam = Object.FindFirstObjectByType<CameraController>();
            // Centring 60 units to the right puts the factory left of the screen middle, clear of
            // the strike window.
            cam.SetView(MapCoords.ToUnity(factory.Position) + new Vector2(60f, 0f), 100f);
            Session.Run("frames 2");
            Vector3 at = cam.WorldToScreen(MapCoords.ToUnity3(factory.Position));
            // The same array is read again after the launch, where it must hold exactly three
            // fewer missiles.
            double[] stock = game.Sim.Economy(me).Stock;
            double missiles = stock[(int)AirRules.Equipment(StrikeWeapon.Cruise)];

            Session.Run("key f5", "click Выбрать на карте",
                string.Format(CultureInfo.InvariantCulture, "lclick {0} {1}", at.x, at.y),
                "click Крылатые ракеты", "click 3", "click ЗАПУСТИТЬ");
            string screen = Session.Screen();
            Assert.Contains(GameHud.TargetName(game.Sim, new StrikeTarget(StrikeTargetKind.Building, factory.Id.Value)), screen);
            Assert.Contains("Залп запущен", screen);
            Assert.Equal(missiles - 3, stock[(int)AirRules.Equipment(StrikeWeapon.Cruise)]);

            game.SetSpeed(5);
            // At most 600 frames at speed 5 are run, stopping early once no salvo is unfinished;
            // the clock is paused again before the screen is read.
            for (int i = 0; i < 600 && game.Sim.Salvos.Any(s => !s.Finished); i++) Session.Run("frames 1");
            game.Paused = true;
            Assert.Contains("Попадание: " + BuildPlacement.BuildingName(BuildingType.Factory), Session.Screen());
        }
    }
}
