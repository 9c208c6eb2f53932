/*
 * Holds what one info or build panel view displays: title, subtitle, category and icon, health and
 * power values that count only when HasHealth or HasPower is set, a coloured status line, ordered
 * key/value rows with an optional colour each, and free-text notes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Frontline.Game.Ui
{
    public struct InfoRow
    {
        public string Key;
        public string Value;
        public Color? Color;

        public InfoRow(string key, string value, Color? color = null)
        {
            Key = key;
            Value = value;
            Color = color;
        }
    }

    // Everything the info and build panel shows.
    public sealed class InfoModel
    {
        public string Title = "";
        public string Subtitle = "";
        public UiTheme.Category Category;
        public IconAtlas.Icon Icon;
        public bool HasHealth;
        public bool HasPower;
        public float Health;
        public float Power;
        public string StatusText = "";
        public Color StatusColor = UiTheme.TextDim;
        public readonly List<InfoRow> Rows = new List<InfoRow>();
        public readonly List<string> Notes = new List<string>();

        /// <summary>
        /// Resets only the text, both lists and the two flags; Category, Icon, Health, Power and
        /// StatusColor keep their previous values, so a caller reusing the model must set them
        /// again.
        /// </summary>
        public void Clear()
        {
            Title = Subtitle = StatusText = "";
            Rows.Clear();
            Notes.Clear();
            HasHealth = HasPower = false;
        }
    }
}
