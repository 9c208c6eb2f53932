// Stand-in for Unity's UnityEngine.PlayerPrefs: integer settings kept in playerprefs.txt under persistentDataPath,
// one "key<TAB>value" a line, read on first use and written by Save.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Only integer values are kept here, unlike Unity's PlayerPrefs, which also stores floats and
    /// strings.
    /// </summary>
    public static class PlayerPrefs
    {
        static readonly object Gate = new object();
        static Dictionary<string, int> _ints;

        static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.txt");

        static Dictionary<string, int> Ints()
        {
            if (_ints != null) return _ints;
            _ints = new Dictionary<string, int>();
            if (File.Exists(FilePath))
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int tab = line.LastIndexOf('\t');
                    if (tab > 0 && int.TryParse(line.Substring(tab + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v))
                        _ints[line.Substring(0, tab)] = v;
                }
            return _ints;
        }

        public static int GetInt(string key, int defaultValue)
        {
            lock (Gate) return Ints().TryGetValue(key, out int v) ? v : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            lock (Gate) Ints()[key] = value;
        }

        public static void Save()
        {
            lock (Gate)
            {
                var sb = new StringBuilder();
                foreach (var kv in Ints()) sb.Append(kv.Key).Append('\t').Append(kv.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
                File.WriteAllText(FilePath, sb.ToString());
            }
        }
    }
}
