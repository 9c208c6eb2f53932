/*
 * Drives the map through the same text commands a player's input produces, then reads the camera,
 * scene objects and screen text to check the result. The first test starts from the home view and
 * uses its centre and height as the baseline for later pans and zooms. It then zooms far enough to
 * switch into the 3D view, and Home must bring it back to the baseline. The second test toggles
 * the overlays by F-key. It then frames the camera on two cities and checks that a ctrl-drag
 * between their screen points moves ownership.
 */
using System.Linq;
using Frontline.Core.Geometry;
using Frontline.Core.World;
using UnityEngine;
using Xunit;

namespace Frontline.Game.Tests
{
    /// <summary>The map's camera keys and wheel, its overlay toggles and the capture brush, driven by the player's input.</summary>
    public class MapJobTests
    {
        /// <summary>
        /// Returns the first live instance of the component, or null if the scene has none.
        /// </summary>
        static T Find<T>() where T : Object => Object.FindFirstObjectByType<T>();

        [Fact]
        public void KeysEdgeAndWheelPanZoomTurnAndGoHome()
        {
            Session.NewGame(14242, 1);
            CameraController cam = Find<CameraController>();
            // Bounds.center is where the home view must land, so it is the reference for every pan
            // below.
            Vector2 mid = Find<MapView>().Bounds.center;
            // The mouse is put at the screen middle first, so no edge pan starts while the keys
            // act.
            Session.Run("mouse 960 540", "key home");
            Assert.Equal(mid, cam.Center);
            // The home view height is kept to check the zoom ratio and the return from 3D.
            float fit = cam.ViewHeightKm;

            Session.Run("key d");
            float x = cam.Center.x;
            // D pans only along x; y must stay exactly at the home centre.
            Assert.True(x > mid.x && cam.Center.y == mid.y);
            // Resting the pointer on the right edge pans further right; moving it back to the
            // middle stops the edge pan before x is read again.
            Session.Run("mouse 1919 540", "mouse 960 540");
            Assert.True(cam.Center.x > x);

            Session.Run("scroll 3");
            // Three notches must shrink the view height by a factor between 1.51 and 1.53.
            Assert.InRange(cam.ViewHeightKm, fit / 1.53f, fit / 1.51f);
            float zoomed = cam.ViewHeightKm;
            // The wheel over the top bar leaves the map's zoom alone.
            Session.Run("mouse 960 1070", "scroll 3", "mouse 960 540");
            Assert.Equal(zoomed, cam.ViewHeightKm);
            // Zooming far in moves the camera into the 3D view over the next frames, so the loop
            // polls for it for up to 300 frames.
            Session.Run("scroll 9", "scroll 9", "scroll 9", "scroll 9");
            for (int i = 0; i < 300 && !View3D.Active; i++) Session.Run("frames 1");
            Assert.True(View3D.Active);
            Session.Run("key q");
            Assert.True(View3D.Instance.Yaw < 0f);

            // Home leaves 3D within two frames and restores the exact height of the first home
            // view.
            Session.Run("key home", "frames 2");
            Assert.False(View3D.Active);
            Assert.Equal(fit, cam.ViewHeightKm);
        }

        [Fact]
        public void FKeysToggleTheOverlaysAndCtrlDragCapturesLand()
        {
            GameController game = Session.NewGame(14242, 1);
            Session.Run("mouse 960 540", "key f3 f4 f6 f12");
            Assert.NotNull(GameObject.Find("ChunkGrid"));
            Assert.Null(GameObject.Find("Fog"));
            Assert.True(Find<AirView>().OverlayVisible);
            Assert.Contains("Кисть захвата: " + game.Player.Name, Session.Screen());
            Session.Run("key f3 f4 f6 f12");
            Assert.Null(GameObject.Find("ChunkGrid"));
            Assert.NotNull(GameObject.Find("Fog"));
            Assert.False(Find<AirView>().OverlayVisible);
            Assert.DoesNotContain("Кисть захвата", Session.Screen());

            // A stroke from the capital to the nearest foreign city takes that city's ground.
            World world = game.Sim.World;
            CountryId me = new CountryId(game.PlayerCountry);
            City home = world.Cities[world.Countries[me.Value].Capital.Value];
            // Picks the city not owned by the player that is nearest the capital, so the stroke is
            // as short as possible.
            City far = world.Cities.Where(c => world.Control.OwnerAt(c.Position) != me)
                .OrderBy(c => Geo.Distance(c.Position, home.Position)).First();
            CameraController cam = Find<CameraController>();
            // The view is centred between the two cities, and its height is three times their
            // distance divided by 100_000, so both points fall on screen.
            cam.SetView((MapCoords.ToUnity(home.Position) + MapCoords.ToUnity(far.Position)) * 0.5f,
                (float)Geo.Distance(home.Position, far.Position) / 100_000f * 3f);
            // One frame lets the new view apply before points are projected to screen coordinates.
            Session.Run("frames 1");
            Vector3 a = cam.WorldToScreen(MapCoords.ToUnity3(home.Position));
            Vector3 b = cam.WorldToScreen(MapCoords.ToUnity3(far.Position));
            // Screen coordinates are rounded to whole pixels for the drag command, and leftCtrl
            // makes the drag paint with the capture brush.
            Session.Run($"drag {a.x:F0} {a.y:F0} {b.x:F0} {b.y:F0} leftCtrl");
            Assert.Equal(me, world.Control.OwnerAt(far.Position));
        }
    }
}
