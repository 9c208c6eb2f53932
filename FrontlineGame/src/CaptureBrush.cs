/*
 * Paints territory for a country while Ctrl and the left mouse button are held. The country is
 * forced to the player's while a simulation runs. The cursor path is stamped into map.Control as
 * corridors of fixed step length, and the map's dirty parts are rebuilt after any frame that
 * stamped something. Stroke steps and time are accumulated and logged as an average when the
 * stroke ends; BeginStroke, MoveTo, RecordStep and EndStroke can also be called from outside.
 */
using System.Diagnostics;
using Clipper2Lib;
using Frontline.Core.Geometry;
using Frontline.Core.World;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Frontline.Game;

public sealed class CaptureBrush : MonoBehaviour
{
    public MapView map;
    public CameraController cameraController;
    public GameController game;
    public int SelectedCountry { get; set; }
    public bool Painting { get; private set; }
    public string SelectedCountryName => map.World.Countries[SelectedCountry].Name;

    /// <summary>
    /// Step length and corridor radius, in core map coordinates.
    /// </summary>
    public const double StepCm = 200_000.0;
    public const long RadiusCm = 1_200_000L;

    private Point64 _prev;
    private int _strokeSteps;
    private double _strokeMs;

    private void Update()
    {
        if (!map.IsBuilt) return;
        var kb = Ui.UiInput.Kb;
        var mouse = Mouse.current;
        if (kb == null || mouse == null) return;
        if (game != null && game.Sim != null) SelectedCountry = game.PlayerCountry;

        bool ctrl = kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed;
        bool left = mouse.leftButton.isPressed;
        var world = cameraController.ScreenToWorld(mouse.position.ReadValue());
        var cursor = MapCoords.ToCore(world);
        bool overUi = UnityEngine.EventSystems.EventSystem.current != null
                      && UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject();

        // Being over UI only blocks starting a stroke; a stroke already in progress keeps painting
        // across UI.
        if (ctrl && left && (Painting || !overUi))
        {
            if (!Painting) { Painting = true; _prev = cursor; _strokeSteps = 0; _strokeMs = 0; }
            var sw = Stopwatch.StartNew();
            int steps = MoveTo(cursor);
            if (steps > 0)
            {
                map.RebuildDirty();
                sw.Stop();
                _strokeSteps += steps;
                _strokeMs += sw.Elapsed.TotalMilliseconds;
            }
        }
        else if (Painting)
        {
            EndStroke();
        }
    }

    /// <summary>
    /// The log is skipped when no step was stamped, which also avoids dividing by zero.
    /// </summary>
    public void EndStroke()
    {
        if (!Painting) return;
        Painting = false;
        if (_strokeSteps > 0)
            UnityEngine.Debug.Log($"Brush stroke: {_strokeSteps} steps, avg {_strokeMs / _strokeSteps:F3} ms per step (Assign + rebuild)");
    }

    /// <summary>Stamps circles toward <paramref name="target"/>; one stamp per <see cref="StepCm"/> of travel.</summary>
    public int MoveTo(Point64 target)
    {
        // Advances _prev by exactly StepCm toward the target until less than one step remains. The
        // remainder carries into the next call, so a target 500,000 away gives 2 stamps and leaves
        // 100,000. The return is 0 when the cursor moved less than a step.
        int steps = 0;
        var country = new CountryId(SelectedCountry);
        while (true)
        {
            double dx = target.X - _prev.X, dy = target.Y - _prev.Y;
            double d = System.Math.Sqrt(dx * dx + dy * dy);
            if (d < StepCm) break;
            // The offset is truncated to whole units by the long cast.
            var next = new Point64(_prev.X + (long)(dx / d * StepCm), _prev.Y + (long)(dy / d * StepCm));
            map.Control.Assign(Geo.Corridor(_prev, next, RadiusCm), country, null);
            _prev = next;
            steps++;
        }
        return steps;
    }

    public void BeginStroke(Point64 start)
    {
        Painting = true; _prev = start; _strokeSteps = 0; _strokeMs = 0;
    }

    public void RecordStep(int steps, double ms) { _strokeSteps += steps; _strokeMs += ms; }
}
