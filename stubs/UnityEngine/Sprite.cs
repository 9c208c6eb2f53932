// Stand-in for Unity's UnityEngine.Sprite: a region of a texture with its pivot and scale.
namespace UnityEngine
{
    public sealed class Sprite : Object
    {
        Sprite() { }

        internal Texture2D texture { get; private set; }
        internal Rect rect { get; private set; }
        internal Vector2 pivot { get; private set; }
        internal float pixelsPerUnit { get; private set; }

        /// <summary>A sprite over rect of the texture; pivot is given as a fraction of the rect.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) throw new System.ArgumentNullException(nameof(texture));
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                name = texture.name,
            };
        }
    }
}
