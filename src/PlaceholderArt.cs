/*
 * Builds plain colored rectangles from one shared 1×1 white sprite.
 */
using UnityEngine;

namespace ZombieDefense
{
    public static class PlaceholderArt
    {
        private static Sprite squareSprite;

        public static Sprite SquareSprite
        {
            get
            {
                // The sprite is created once and cached in a static field. Unity's overloaded null
                // check also treats a destroyed sprite as null, so a destroyed one is rebuilt.
                if (squareSprite != null)
                {
                    return squareSprite;
                }

                Texture2D texture = new Texture2D(1, 1);
                texture.SetPixel(0, 0, Color.white);
                texture.Apply();
                // One pixel at 1 pixel per unit makes the sprite exactly one world unit square
                // with a centred pivot, so a transform scale equals the size in units.
                squareSprite = Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 1f);
                squareSprite.name = "RuntimeSquare";
                return squareSprite;
            }
        }

        public static GameObject CreateBox(string name, Vector2 position, Vector2 size, Color color)
        {
            // The Vector2 position and size become Vector3 values with z set to 0.
            GameObject box = new GameObject(name)
            {
                transform =
                {
                    position = position,
                    localScale = size
                }
            };

            SpriteRenderer renderer = box.AddComponent<SpriteRenderer>();
            renderer.sprite = SquareSprite;
            renderer.color = color;
            RenderLayerUtility.Apply(renderer, RenderLayerUtility.ObjectBack, 0);
            return box;
        }
    }
}
