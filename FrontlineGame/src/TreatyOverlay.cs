using Clipper2Lib;
using Frontline.Core.Rendering;
using Frontline.Core.Sim;
using UnityEngine;

namespace Frontline.Game
{
    /// <summary>
    /// Map overlay of peace treaties: the districts of the treaty open in the editor, tinted in the
    /// colour of the country each one ends up with, and the demilitarised zones of signed treaties.
    /// </summary>
    public sealed class TreatyOverlay : MonoBehaviour
    {
        public GameController game;
        public MapView map;
        public Material overlayMaterial;

        /// <summary>Vertex count of the demilitarised-zone mesh; 0 while no zone is in force.</summary>
        public int DmzVertices { get; private set; }

        GameObject _districtGo;
        Mesh _districtMesh, _dmzMesh;
        readonly MeshData _fill = new(), _lines = new();
        Simulation _dmzSim;
        int _dmzKey;

        void EnsureLayers()
        {
            if (_dmzMesh != null) return;
            _districtMesh = CreateLayer("TreatyDistricts", out _districtGo);
            _districtGo.SetActive(false);
            _dmzMesh = CreateLayer("Dmz", out _);
        }

        Mesh CreateLayer(string objectName, out GameObject go)
        {
            go = new GameObject(objectName);
            go.transform.SetParent(transform, false);
            var mf = go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>().sharedMaterials = new[] { overlayMaterial, overlayMaterial };
            var mesh = new Mesh { name = objectName };
            mf.sharedMesh = mesh;
            return mesh;
        }

        /// <summary>
        /// Draws every district of the treaty in the colour of the country that gets it: the occupier
        /// when it is transferred, the sovereign when it is returned. The highlighted one (an index
        /// into Districts, or -1) is filled stronger and outlined in white.
        /// </summary>
        public void ShowDistricts(Treaty treaty, int highlight)
        {
            EnsureLayers();
            var origin = new Point64(0, 0);
            _fill.Clear();
            _lines.Clear();
            for (int i = 0; i < treaty.Districts.Count; i++)
            {
                TreatyDistrict d = treaty.Districts[i];
                bool hot = i == highlight;
                Color32 c = map.CountryColor(d.Action == DistrictAction.Transfer ? d.Occupier : d.Sovereign, (byte)(hot ? 170 : 90));
                MeshBuilder.AppendFill(_fill, d.Area, origin, c.r, c.g, c.b, c.a);
                if (hot) MeshBuilder.AppendLines(_lines, d.Area, true, origin, 255, 255, 255, 255);
                else MeshBuilder.AppendLines(_lines, d.Area, true, origin, 15, 15, 15, 200);
            }
            MeshUploader.Upload(_districtMesh, new[] { _fill }, _lines);
            _districtGo.SetActive(true);
        }

        public void HideDistricts()
        {
            if (_districtGo != null) _districtGo.SetActive(false);
        }

        void LateUpdate()
        {
            Simulation sim = game.Sim;
            if (sim == null) return;
            EnsureLayers();
            // The zones change only when a treaty is signed, expires or a game is loaded.
            var key = new System.HashCode();
            foreach (ActiveTreaty t in sim.Treaties)
                if (t.HasDmz) { key.Add(t.Id); key.Add(t.DmzUntilTick); }
            int k = key.ToHashCode();
            if (sim == _dmzSim && k == _dmzKey) return;
            _dmzSim = sim;
            _dmzKey = k;
            var origin = new Point64(0, 0);
            _fill.Clear();
            _lines.Clear();
            foreach (ActiveTreaty t in sim.Treaties)
            {
                if (!t.HasDmz) continue;
                foreach (Paths64 zone in new[] { t.DmzA, t.DmzB })
                {
                    MeshBuilder.AppendFill(_fill, zone, origin, 235, 200, 60, 70);
                    MeshBuilder.AppendLines(_lines, zone, true, origin, 235, 200, 60, 220);
                }
            }
            MeshUploader.Upload(_dmzMesh, new[] { _fill }, _lines);
            DmzVertices = _dmzMesh.vertexCount;
        }
    }
}
