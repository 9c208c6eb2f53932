/*
 * Draws the player's air picture on the 2D map into one dynamic mesh: SAM coverage rings, air wing
 * mission markers, projectiles in flight, interception flashes and fading hit marks. Start creates
 * a child object that holds the mesh and renders it with the shared pixel material. LateUpdate
 * then clears the PixelBatch, refills it from the current simulation state and uploads it, so
 * nothing drawn carries over between frames. Visibility follows the player's country: own wings
 * always show, enemy wings only where their mission centre is visible, and salvos only when
 * Visible(Salvo) passes. F6 toggles OverlayVisible, and _soundedTick records which interceptions
 * have already played sounds.
 */
using System.Collections.Generic;
using Frontline.Core.Sim;
using Frontline.Core.World;
using Frontline.Game.Ui;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Frontline.Game {
    public sealed class AirView : MonoBehaviour {
        public GameController game;
        public UnitSelection selection;
        public CameraController cameraController;
        public MapView map;
        public Material pixelMaterial;

        readonly PixelBatch _batch = new PixelBatch();
        Mesh _mesh;
        /// <summary>
        /// Highest interception tick already handled for sound; starting at -1 lets an interception
        /// at tick 0 still play.
        /// </summary>
        long _soundedTick = -1;

        public bool OverlayVisible { get; set; }

        void Start() {
            var go = new GameObject("AirMesh");
            go.transform.SetParent(transform, false);
            var filter = go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>().sharedMaterial = pixelMaterial;
            _mesh = new Mesh { name = "Air" };
            _mesh.MarkDynamic();
            filter.sharedMesh = _mesh;
        }

        /// <summary>
        /// A salvo is shown if the player launched it, or if it targets the player and has been
        /// detected; undetected incoming salvos stay hidden.
        /// </summary>
        bool Visible(Salvo s) {
            int p = game.PlayerCountry;
            return s.Owner.Value == p || (s.Defender.Value == p && s.Detected);
        }

        // Пунктирная окружность: 48 шагов, рисуется каждый второй — штриховка без GL.
        void DashedRing(Vector2 centre, float radiusKm, Color32 c) {
            // Only even steps are drawn, so 24 dashes of 7.5 degrees each alternate with equal
            // gaps; radiusKm scales the unit-circle offsets directly.
            const int steps = 48;
            for (int i = 0; i < steps; i += 2) {
                float a0 = i * Mathf.PI * 2f / steps;
                float a1 = (i + 1) * Mathf.PI * 2f / steps;
                _batch.Segment(centre + new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)) * radiusKm,
                    centre + new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * radiusKm, 0.7f, c);
            }
        }

        // Кольцо рабочей зоны ЗРК: сплошное у МД, пунктирное у БД (дальняя зона).
        void SiteRing(Building b, bool selected) {
            Vector2 c = MapCoords.ToUnity(b.Position);
            // The radius is taken from the simulation for this building rather than fixed per
            // type.
            float r = (float)game.Sim.SamRadiusKm(b);
            var col = selected ? new Color32(255, 255, 255, 220) : new Color32(120, 200, 255, 170);
            // Long-range sites get the dashed ring and every other type passed in gets a solid
            // 64-segment ring; selection changes only the colour.
            if (b.Type == BuildingType.SamLong) DashedRing(c, r, col);
            else _batch.Ring(c, r, 0.75f, col, 64);
        }

        void LateUpdate() {
            if (game.Sim == null) return;
            Keyboard kb = UiInput.Kb;
            // F6 flips the overlay once per press, and the state holds until the next press or an
            // outside set of OverlayVisible.
            if (kb != null && kb.f6Key.wasPressedThisFrame) OverlayVisible = !OverlayVisible;

            Simulation sim = game.Sim;
            // The batch is rebuilt from scratch each frame, so anything not added again below
            // disappears.
            _batch.Clear();
            var black = new Color32(15, 15, 15, 255);

            // Статичные символы: выделенная площадка и — в режиме F6 — все свои.
            var sel = selection.SelectedBuilding;
            // The selected site is ringed whatever its owner, as long as it is a SAM and not
            // destroyed; the F6 overlay adds only the player's own live SAM sites.
            if (sel != null && (sel.Type == BuildingType.SamShort || sel.Type == BuildingType.SamLong) &&
                !sel.Destroyed) SiteRing(sel, selected: true);
            if (OverlayVisible) {
                foreach (var b in sim.Buildings) {
                    if (b.Owner.Value == game.PlayerCountry && !b.Destroyed &&
                        (b.Type == BuildingType.SamShort || b.Type == BuildingType.SamLong))
                        SiteRing(b, selected: false);
                }
            }

            int p = game.PlayerCountry;
            foreach (var w in sim.AirWings) {
                // Wings with no mission or no aircraft left are not drawn.
                if (w.Mission == AirMission.None || w.Aircraft <= 0) continue;
                bool own = w.Owner.Value == p;
                // Enemy wings are shown only if the player can see their mission centre.
                if (!own && !sim.IsVisible(new CountryId(p), w.MissionCenter)) continue;
                var c = MapCoords.ToUnity(w.MissionCenter);
                var accent = w.Mission == AirMission.Patrol ? new Color32(90, 160, 255, 230)
                    : w.Mission == AirMission.Strike ? new Color32(255, 150, 40, 230)
                    : new Color32(90, 220, 120, 230);
                if (!own) accent = new Color32(255, 80, 80, 200); // чужое — заметный красный
                // Strike missions never get a ring: own strikes show a line from their airfield,
                // looked up in sim.Buildings by AirfieldId, to a target marker, and enemy strikes
                // are skipped entirely.
                if (w.Mission == AirMission.Strike) {
                    if (own) { // переброска: линия и маркер на цели
                        var from = MapCoords.ToUnity(sim.Buildings[w.AirfieldId].Position);
                        _batch.Segment(from, c, 0.6f, new Color32(255, 220, 90, 150));
                        _batch.Quad(c, -4, -4, 4, 4, new Color32(255, 220, 90, 255));
                    }
                    continue;
                }
                // The ring radius depends only on the mission type, through AviationRules.
                float r = (float)AviationRules.RadiusKm(w.Mission);
                DashedRing(c, r, accent);
                // Движущаяся шашка по кольцу: сторона выбирается по стабильному Id (не по номеру в списке).
                float ang = Time.unscaledTime * 0.6f + w.Id * 1.7f;
                // The dot circles at 0.6 of the ring radius and is driven by unscaled time, so it
                // keeps moving when the time scale changes; each wing's phase is offset by Id ×
                // 1.7 rad, e.g. Id 2 starts 3.4 rad around.
                var dot = c + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * r * 0.6f;
                // An 8×8 black backing, a 6×6 accent square and a 10×2 accent bar, drawn in that
                // order, give the dot an outline and a cross shape.
                _batch.Quad(dot, -4, -4, 4, 4, black);
                _batch.Quad(dot, -3, -3, 3, 3, accent);
                _batch.Quad(dot, -5, -1, 5, 1, accent);
            }

            // Летящие снаряды.
            var salvoById = new Dictionary<int, Salvo>();
            // Salvos are indexed by Id; a projectile whose salvo is not in the current list, or is
            // not visible, is skipped.
            foreach (var s in sim.Salvos) salvoById[s.Id] = s;
            foreach (var pj in sim.Projectiles) {
                if (!pj.Alive || !salvoById.TryGetValue(pj.Salvo, out var s) || !Visible(s)) continue;
                Vector2 pos = MapCoords.ToUnity(pj.Position);
                Vector2 from = MapCoords.ToUnity(pj.Start); // трасса от точки пуска
                // Trail colour and head shape both follow the salvo's weapon; any weapon other
                // than Drone or Cruise gets the tall red shape.
                Color32 cc = s.Weapon == StrikeWeapon.Drone ? new Color32(255, 150, 40, 90)
                    : s.Weapon == StrikeWeapon.Cruise ? new Color32(255, 255, 255, 90)
                    : new Color32(255, 70, 60, 120);
                _batch.Segment(from, pos, 0.5f, cc);
                switch (s.Weapon) {
                    case StrikeWeapon.Drone:
                        _batch.Quad(pos, -4, -4, 4, 4, black);
                        _batch.Quad(pos, -3, -3, 3, 3, new Color32(255, 140, 30, 255));
                        _batch.Quad(pos, -1, 0, 1, 4, black); // дымный столбик
                        break;
                    case StrikeWeapon.Cruise:
                        _batch.Quad(pos, -6, -2.5f, 6, 2.5f, black);
                        _batch.Quad(pos, -5, -1.5f, 5, 1.5f, new Color32(250, 250, 250, 255));
                        break;
                    default:
                        _batch.Quad(pos, -3, -8, 3, 8, black);
                        _batch.Quad(pos, -2, -7, 2, 7, new Color32(255, 60, 50, 255));
                        break;
                }
            }

            // Перехваты: короткая вспышка-трасса; звук пуска SAM и взрыва в воздухе — только в 2D.
            long maxTick = _soundedTick;
            foreach (var it in sim.Interceptions) {
                long age = sim.Tick - it.Tick;
                if (it.Tick > maxTick) {
                    if (it.Tick > _soundedTick) _soundedTick = it.Tick;
                    // Sounds play only for interceptions at most 12 ticks old and only in the 2D
                    // view, but the tick is marked as handled either way, so returning from 3D
                    // does not replay old launches.
                    if (!View3D.Active && age <= 12) {
                        WorldSound.PlayAt(WorldSfx.SamLaunch, MapCoords.ToUnity(it.From));
                        if (it.Kill) WorldSound.PlayAt(WorldSfx.AirBurst, MapCoords.ToUnity(it.At));
                    }
                }
                if (age > 12) continue;
                // Alpha drops by 18 per tick: age 0 gives 255 and age 12 gives 39, which stays in
                // byte range for every age that reaches this line.
                byte a = (byte)(255 - age * 18);
                _batch.Segment(MapCoords.ToUnity(it.From), MapCoords.ToUnity(it.At), 1.3f,
                    new Color32(255, 240, 120, a));
                if (it.Kill) {
                    Vector2 bp = MapCoords.ToUnity(it.At);
                    // The kill flash grows one unit per tick from 9, and its alpha is half the
                    // trail's.
                    float rr = 9f + age;
                    _batch.Quad(bp, -rr, -rr, rr, rr, new Color32(255, 160, 40, (byte)(a / 2)));
                    _batch.Quad(bp, -3.5f, -3.5f, 3.5f, 3.5f, new Color32(255, 255, 255, a));
                }
            }

            // Отметки попаданий по цели: оранжевое кольцо, гаснущее ~3 с.
            foreach (var h in game.HitMarks) {
                // Hit marks age in unscaled real seconds, not sim ticks; after 3 s they are
                // skipped, and at 1.5 s the ring has radius 3.5 and alpha 127.
                float age = Time.unscaledTime - h.Time;
                if (age > 3f) continue;
                _batch.Ring(MapCoords.ToUnity(h.Position), 2f + age, 1.2f,
                    new Color32(255, 140, 30, (byte)(255 * (1f - age / 3f))), 24);
            }

            // The mesh bounds are centred on the map and span twice its width and height, so the
            // whole overlay is covered by one bounding box.
            _batch.Upload(_mesh, new Bounds(map.Bounds.center, new Vector3(map.Bounds.width * 2f, map.Bounds.height * 2f, 2f)));
        }
    }
}
