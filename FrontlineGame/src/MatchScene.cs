using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Frontline.Game
{
    /// <summary>
    /// The match scene, made in code: an object for each part, the main camera carrying the camera
    /// controller. As the scene's inspector did, each public field naming a part of the scene
    /// points at it, and each material field gets a plain material of its own.
    /// </summary>
    public static class MatchScene
    {
        // Woken in this order: the camera before the map (MapView reads Camera.main in Awake), the
        // map before the controller (the simulation is made on the map's world).
        static readonly Type[] Parts =
        {
            typeof(CameraController), typeof(MapView), typeof(GameController), typeof(View3D), typeof(FogView),
            typeof(UnitView), typeof(BuildingView), typeof(BridgeView), typeof(AirView), typeof(PowerView),
            typeof(BuildPlacement), typeof(CaptureBrush), typeof(UnitSelection), typeof(TreatyOverlay),
            typeof(GameHud), typeof(DebugHud), typeof(ScreenshotRunner),
        };

        public static void Build()
        {
            var parts = new List<Component>();
            foreach (Type type in Parts)
            {
                var go = new GameObject(type.Name);
                // Inactive until every field is set: Awake runs on activation.
                go.SetActive(false);
                if (type == typeof(CameraController))
                {
                    go.name = "Main Camera";
                    go.tag = "MainCamera";
                }
                parts.Add(go.AddComponent(type));
            }
            foreach (Component part in parts)
                foreach (FieldInfo field in part.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (field.FieldType == typeof(Material))
                        field.SetValue(part, new Material(Shader.Find("Unlit/Color")) { name = field.Name });
                    else if (typeof(Component).IsAssignableFrom(field.FieldType))
                    {
                        Component target = parts.Find(field.FieldType.IsInstanceOfType);
                        if (target != null) field.SetValue(part, target);
                    }
                }
            foreach (Component part in parts) part.gameObject.SetActive(true);
        }
    }
}
