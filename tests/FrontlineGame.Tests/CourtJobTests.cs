using System.Globalization;
using System.Linq;
using Frontline.Core.Sim;
using Frontline.Core.World;
using UnityEngine;
using Xunit;

namespace Frontline.Game.Tests
{
    /// <summary>The court window (F7, F8) and the event feed, log, tooltips and top bar, played through the player's input.</summary>
    public class CourtJobTests
    {
        /// <summary>The nth shown object of that name under the named root object, in hierarchy order.</summary>
        static GameObject Shown(string root, string name, int nth = 0) =>
            GameObject.Find(root).GetComponentsInChildren<Transform>()
                .Where(t => t.gameObject.activeInHierarchy && t.name == name).ElementAt(nth).gameObject;

        static void Press(GameObject go)
        {
            Vector2 p = StandIn.ScreenCenter(go);
            Session.Run(string.Format(CultureInfo.InvariantCulture, "lclick {0} {1}", p.x, p.y));
        }

        static void Point(GameObject go)
        {
            Vector2 p = StandIn.ScreenCenter(go);
            Session.Run(string.Format(CultureInfo.InvariantCulture, "mouse {0} {1}", p.x, p.y), "frames 30");
        }

        /// <summary>Reform, appointment, heir, marriage on the F7 page; spy funding and counter-intelligence on F8.</summary>
        [Fact]
        public void TheCourtIsRunFromTheRulerAndIntriguePages()
        {
            var g = Session.NewGame(77, 0);
            var me = new CountryId(0);
            var realm = g.Sim.RealmOf(me);
            Session.Run("frames 5", "key f7", "click Монархия", "click Сменить", "frames 20");
            Assert.Equal(Government.Monarchy, realm.Government);
            Assert.Contains("Наследник престола: ", Session.Screen());

            int chancellor = realm.Council[(int)CouncilPost.Chancellor];
            Press(Shown("CourtWindow", "IconButton ChevronRight"));
            Assert.NotEqual(chancellor, realm.Council[(int)CouncilPost.Chancellor]);
            Assert.Contains(g.Sim.Person(realm.Council[0]).FullName, Session.Screen());

            Press(Shown("CourtWindow", "IconButton Crown"));
            Assert.True(realm.DesignatedHeir >= 0);
            Assert.Contains(g.Sim.Person(realm.DesignatedHeir).FullName + ", ", Session.Screen());

            int court = realm.Court.Count;
            Press(Shown("CourtWindow", "IconButton Ring"));
            Assert.Equal(court + 1, realm.Court.Count);
            Assert.True(g.Sim.Person(realm.Court[^1]).Spouse >= 0);

            Session.Run("key f8", "click Щедрое", "click Усиленная");
            Assert.Equal((int)SpyFunding.Lavish, g.Sim.SpyFunding(me, new CountryId(1)));
            Assert.Equal((int)CounterIntel.Strong, g.Sim.CounterIntel(me));
            Assert.Contains("всего на разведку: 3,5 млн в день", Session.Screen());
        }

        /// <summary>An event of the player's reaches the column and the log; the filter hides it; the money cell shows and explains the treasury.</summary>
        [Fact]
        public void EventsShowInTheColumnAndLogAndTheTopBarExplainsItsFigures()
        {
            var g = Session.NewGame(77, 0);
            string name = g.Player.Name;
            Session.Run("frames 5", "key f7", "click Монархия", "click Сменить", "frames 20", "key f7", "frames 20");
            Assert.Contains("Смена строя: " + name, Session.Screen());

            Press(Shown("TopBarUi", "IconButton Journal"));
            string line = "д.0</color>  Смена строя: " + name;
            Assert.Contains(line, Session.Screen());
            Press(Shown("LogWindow", "IconButton Unit", 3)); // Broadcast, the ninth category
            Assert.DoesNotContain(line, Session.Screen());

            string money = g.Sim.Economy(new CountryId(0)).Money.ToString("N0", new CultureInfo("ru-RU"));
            Point(Shown("TopBarUi", "Cell0"));
            string screen = Session.Screen();
            Assert.Contains("\n      " + money + " млн\n", screen);
            Assert.Contains("<b>Деньги</b>: " + money + " млн", screen);
        }
    }
}
