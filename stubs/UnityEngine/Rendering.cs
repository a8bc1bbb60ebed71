// Stand-in for the Unity engine (cameras, screen, sprites, renderers, materials): written from what the
// game calls; not Unity's source. Nothing is drawn: state is kept and bounds and camera mappings are computed.
namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2
    }

    /// <summary>The game window, fixed at 1920 x 1080 pixels.</summary>
    public static class Screen
    {
        public static int width => 1920;

        public static int height => 1080;
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active object tagged "MainCamera", or null.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera camera in FindObjectsByType<Camera>())
                {
                    if (camera.enabled && camera.tag == "MainCamera")
                    {
                        return camera;
                    }
                }

                return null;
            }
        }

        public bool orthographic { get; set; }

        public float orthographicSize { get; set; } = 5f;

        /// <summary>Width over height of the screen.</summary>
        public float aspect => (float)Screen.width / Screen.height;

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        public Color backgroundColor { get; set; }

        /// <summary>
        /// Orthographic mapping from screen pixels (origin bottom left) to world units around the camera
        /// position; rotation is ignored and z is the camera's z plus the given depth.
        /// </summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Vector3 cameraPosition = transform.position;
            float x = cameraPosition.x + (position.x / Screen.width * 2f - 1f) * orthographicSize * aspect;
            float y = cameraPosition.y + (position.y / Screen.height * 2f - 1f) * orthographicSize;
            return new Vector3(x, y, cameraPosition.z + position.z);
        }
    }

    public abstract class Texture : Object
    {
    }

    /// <summary>Pixels are never read back, so SetPixel and Apply keep nothing.</summary>
    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
        }

        public void SetPixel(int x, int y, Color color)
        {
        }

        public void Apply()
        {
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        /// <summary>Local bounds in world units, offset so that the pivot sits at the origin.</summary>
        public Bounds bounds { get; private set; }

        /// <summary>The pivot is normalized within the rect: (0.5, 0.5) is its centre.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f);
            var center = new Vector3((0.5f - pivot.x) * size.x, (0.5f - pivot.y) * size.y, 0f);
            return new Sprite
            {
                bounds = new Bounds(center, size)
            };
        }
    }

    public sealed class Shader : Object
    {
        private Shader()
        {
        }

        /// <summary>Every shader name resolves to a shader object of that name.</summary>
        public static Shader Find(string name)
        {
            return new Shader { name = name };
        }
    }

    public sealed class Material : Object
    {
        public Material(Shader shader)
        {
        }

        public Color color { get; set; } = Color.white;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        public int sortingOrder { get; set; }

        public string sortingLayerName { get; set; } = "Default";

        public Material sharedMaterial { get; set; }

        /// <summary>World-space box; an empty box at the position when there is nothing to show.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }

        public Color color { get; set; } = Color.white;

        public bool flipX { get; set; }

        /// <summary>The sprite's local box (mirrored by flipX) carried through the transform.</summary>
        public override Bounds bounds
        {
            get
            {
                if (sprite == null)
                {
                    return base.bounds;
                }

                Bounds local = sprite.bounds;
                Vector3 center = local.center;
                if (flipX)
                {
                    center.x = -center.x;
                }

                Vector3 extents = local.extents;
                Bounds world = new Bounds(transform.TransformPoint(center - extents), Vector3.zero);
                foreach (Vector3 corner in new[]
                {
                    new Vector3(extents.x, -extents.y, 0f),
                    new Vector3(-extents.x, extents.y, 0f),
                    new Vector3(extents.x, extents.y, 0f)
                })
                {
                    world.Encapsulate(new Bounds(transform.TransformPoint(center + corner), Vector3.zero));
                }

                return world;
            }
        }
    }
}
