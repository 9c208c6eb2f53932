// Stand-in for Unity's UnityEngine.Camera: holds its settings and does Unity's projection maths (orthographic and
// perspective, looking down its local +z) against the screen or its target texture; Render draws nothing.
using System;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
    }

    public struct Ray
    {
        public Vector3 origin { get; }
        public Vector3 direction { get; }

        internal Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }

        public override string ToString() => $"Origin: {origin}, Dir: {direction}";
    }

    public sealed class Camera : Behaviour
    {
        float? _aspect;

        /// <summary>The first enabled camera tagged "MainCamera", or null.</summary>
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (c.enabled && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public RenderTexture targetTexture { get; set; }

        /// <summary>Width over height: the target's own until set, then the set value.</summary>
        public float aspect
        {
            get => _aspect ?? (float)pixelWidth / Math.Max(1, pixelHeight);
            set => _aspect = value;
        }

        int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        /// <summary>Renders into the target; the stand-in has no picture to make.</summary>
        public void Render() { }

        /// <summary>x, y from 0 to 1 across the view, z the distance in front of the camera in world units.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfH, halfW;
            if (orthographic)
            {
                halfH = orthographicSize;
                halfW = halfH * aspect;
            }
            else
            {
                // The half extents of the view one unit in front of the camera, scaled to the point's depth.
                halfH = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * local.z;
                halfW = halfH * aspect;
            }
            return new Vector3(0.5f + 0.5f * local.x / halfW, 0.5f + 0.5f * local.y / halfH, local.z);
        }

        /// <summary>The viewport point in pixels of the screen or target texture; z as for the viewport.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        /// <summary>The ray from the near plane through a viewport point (its z is not used).</summary>
        public Ray ViewportPointToRay(Vector3 pos)
        {
            float sx = pos.x * 2f - 1f, sy = pos.y * 2f - 1f;
            Quaternion rot = transform.rotation;
            if (orthographic)
            {
                var onNear = new Vector3(sx * orthographicSize * aspect, sy * orthographicSize, nearClipPlane);
                return new Ray(transform.position + rot * onNear, rot * Vector3.forward);
            }
            float halfH = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var dir = new Vector3(sx * halfH * aspect, sy * halfH, 1f);
            return new Ray(transform.position + rot * (dir * nearClipPlane), rot * dir);
        }
    }
}
