/*
 * Draws every bridge on the world map as a small square icon into one dynamic mesh rebuilt in
 * LateUpdate, and provides Nearest for hover and click lookups. Both use the Visible gate on
 * camera height, so above MaxViewKm bridges are neither drawn nor picked. Intact bridges are
 * coloured by kind. Destroyed ones get a red cross, plus a repair bar when the simulation reports
 * a repair in progress.
 */
using Frontline.Core.Sim;
using Frontline.Core.World;
using Frontline.Game.Ui;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Frontline.Game {
    // 2D-рисование мостов: 11×11 квадрат с рамкой. Ж/д мост светлый, с полотном по центру.
    // Разрушенный — красный крест и полоска восстановления.
    public sealed class BridgeView : MonoBehaviour {
        public GameController game;
        public UnitSelection selection;
        public CameraController cameraController;
        public MapView map;
        public Material pixelMaterial;

        public const float MaxViewKm = 250f; // выше 250 км мосты не рисуем

        readonly PixelBatch _batch = new PixelBatch();
        Mesh _mesh;

        void Start() {
            var go = new GameObject("BridgeMesh");
            go.transform.SetParent(transform, false);
            var filter = go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>().sharedMaterial = pixelMaterial;
            _mesh = new Mesh { name = "Bridges" };
            _mesh.MarkDynamic();
            filter.sharedMesh = _mesh;
        }

        /// <summary>
        /// False when there is no camera controller, in which case Nearest returns null and
        /// LateUpdate draws nothing.
        /// </summary>
        public bool Visible => cameraController != null && cameraController.ViewHeightKm <= MaxViewKm;

        // Ближайший мост в курсоре (≤ radiusPx) — для подсказки и кликов.
        public Bridge Nearest(Vector2 cursor, float radiusPx) {
            // Scans every bridge and projects each one to the screen. bd starts at radiusPx, so
            // only bridges within that many pixels count, and because of <= a later bridge at an
            // equal distance replaces an earlier one.
            if (!Visible || game.Sim == null) return null;
            Bridge best = null;
            float bd = radiusPx;
            foreach (var b in game.Sim.World.Map.Bridges) {
                float d = ((Vector2)cameraController.WorldToScreen(MapCoords.ToUnity3(b.Position)) - cursor).magnitude;
                if (d <= bd) { bd = d; best = b; }
            }
            return best;
        }

        void LateUpdate() {
            if (game.Sim == null) return;
            // Clear and Upload run even when not Visible, so zooming out empties the mesh rather
            // than leaving the last icons on screen.
            _batch.Clear();
            if (Visible) {
                var black = new Color32(15, 15, 15, 255);
                foreach (var b in game.Sim.World.Map.Bridges) {
                    Vector2 p = MapCoords.ToUnity(b.Position);
                    // The yellow 14×14 square is drawn under the black 11×11 frame, leaving a
                    // 1.5-unit yellow border around the selected bridge.
                    if (selection.SelectedBridge == b)
                        _batch.Quad(p, -7, -7, 7, 7, new Color32(255, 220, 40, 255));
                    _batch.Quad(p, -5.5f, -5.5f, 5.5f, 5.5f, black); // рамка моста
                    if (game.Sim.BridgeIntact(b.Id)) {
                        var stroke = b.Kind == BridgeKind.Rail
                            ? new Color32(215, 215, 220, 255)   // светлый ж/д мост
                            : new Color32(150, 158, 170, 255);  // бетонный мост
                        _batch.Quad(p, -4.5f, -4.5f, 4.5f, 4.5f, stroke);
                        if (b.Kind == BridgeKind.Rail) // полотно по центру
                            _batch.Quad(p, -1, -4.5f, 1, 4.5f, black);
                    } else {
                        // Разрушен: красный крест
                        var cross = new Color32(240, 60, 55, 255);
                        PixelCross(p, cross);
                        var rep = game.Sim.RepairOf(b.Id);
                        if (rep != null) { // полоска восстановления
                            _batch.Quad(p, -6, -10, 6, -7, black);
                            // Fill width is 10 × Progress from the left edge at -5: Progress 0.5
                            // ends at 0 and 1 fills to 5.
                            _batch.Quad(p, -5, -9, -5 + 10f * (float)rep.Progress, -8,
                                new Color32(250, 220, 60, 255));
                        }
                    }
                }
            }
            _batch.Upload(_mesh, new Bounds(map.Bounds.center, new Vector3(map.Bounds.width * 2f, map.Bounds.height * 2f, 2f)));
        }

        void PixelCross(Vector2 p, Color32 c) {
            // Nine 1.8-wide squares along each diagonal, from -4 to 4, form the cross; the centre
            // square is drawn twice.
            for (int i = -4; i <= 4; i++) {
                _batch.Quad(p, i - 0.9f, i - 0.9f, i + 0.9f, i + 0.9f, c);
                _batch.Quad(p, i - 0.9f, -i - 0.9f, i + 0.9f, -i + 0.9f, c);
            }
        }
    }
}
