using System;
using Frontline.Core.World;
using UnityEngine;

namespace Frontline.Game
{
    // Преобразование целочисленных координат ядра (сантиметры) в мировые координаты Unity.
    // 1 единица Unity = 100 000 см.
    // Переворот оси: у Unity Y растёт вверх, у ядра — на юг.
    public static class MapCoords
    {
        /// <summary>
        /// Example: a core X of 250 000 cm becomes 2.5 Unity units.
        /// </summary>
        public const double CmPerUnit = 100_000.0;

        /// <summary>
        /// Y is negated: core Y = 300 000 (southward) becomes Unity y = -3.
        /// </summary>
        public static Vector2 ToUnity(Clipper2Lib.Point64 p) => new Vector2((float)(p.X / CmPerUnit), (float)(-p.Y / CmPerUnit));
        public static Vector3 ToUnity3(Clipper2Lib.Point64 p) => new Vector3((float)(p.X / CmPerUnit), (float)(-p.Y / CmPerUnit), 0f);

        /// <summary>
        /// Inverse of ToUnity; rounding to whole centimetres means a round trip can move a point by
        /// up to half a centimetre, because float precision is lost on the way in.
        /// </summary>
        public static Clipper2Lib.Point64 ToCore(Vector2 v) =>
            new Clipper2Lib.Point64((long)Math.Round(v.x * CmPerUnit), (long)Math.Round(-v.y * CmPerUnit));
    }
}
