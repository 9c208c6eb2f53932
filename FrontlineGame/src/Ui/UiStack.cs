using System;
using System.Collections.Generic;

namespace Frontline.Game.Ui
{
    /// <summary>Escape-layer registry: every registered overlay reports its open state; Escape closes the most
    /// recently opened overlay that is actually open. Priority is the open-order stamp, not the registration order.</summary>
    public static class UiStack
    {
        private sealed class Entry
        {
            public Func<bool> IsOpen;
            public Action Close;
            /// <summary>
            /// Open state seen at the previous Poll; a false-to-true edge assigns a new stamp.
            /// </summary>
            public bool Was;
            public int Stamp;
        }

        private static readonly List<Entry> Entries = new();
        private static int _counter;

        /// <summary>Drop all registrations so stale entries don't drive a torn-down instance.</summary>
        public static void Reset() => Entries.Clear();

        /// <summary>
        /// Registration order does not matter; a newly registered entry has stamp 0 until Poll sees
        /// it opening.
        /// </summary>
        public static void Register(Func<bool> isOpen, Action close)
            => Entries.Add(new Entry { IsOpen = isOpen, Close = close });

        /// <summary>Call once per frame before reading state: stamps overlays that just opened.</summary>
        public static void Poll()
        {
            foreach (var e in Entries)
            {
                bool open = e.IsOpen();
                // Reopening an overlay moves it to the top because it gets a fresh, larger stamp.
                if (open && !e.Was) e.Stamp = ++_counter;
                e.Was = open;
            }
        }

        /// <summary>True when any registered overlay is open.</summary>
        public static bool AnyOpen
        {
            get { foreach (var e in Entries) if (e.IsOpen()) return true; return false; }
        }

        /// <summary>Escape: close the most-recently-opened open overlay. True when something closed.</summary>
        public static bool CloseTop()
        {
            Entry best = null;
            foreach (var e in Entries)
                if (e.IsOpen() && (best == null || e.Stamp > best.Stamp)) best = e;
            if (best == null) return false;
            best.Close();
            return true;
        }
    }
}
