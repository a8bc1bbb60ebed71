// Stand-in for the Unity engine (2D physics queries, trigger callbacks, layers): written from what the game calls; not Unity's source.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum RigidbodyType2D
    {
        Dynamic = 0,
        /// <summary>
        /// Unity's enum also has Static; these bodies are never simulated, so the type changes
        /// nothing here.
        /// </summary>
        Kinematic = 1,
    }

    public enum CollisionDetectionMode2D
    {
        Discrete = 0,
        Continuous = 1,
    }

    /// <summary>State only: the game moves its bodies through the transform.</summary>
    public sealed class Rigidbody2D : Component
    {
        public RigidbodyType2D bodyType { get; set; } = RigidbodyType2D.Dynamic;
        public float gravityScale { get; set; } = 1f;
        public CollisionDetectionMode2D collisionDetectionMode { get; set; } = CollisionDetectionMode2D.Discrete;
        public bool freezeRotation { get; set; }
    }

    /// <summary>World shape of a collider: an axis-aligned box (half extents) or a circle.</summary>
    internal struct Shape2D
    {
        public bool circle;
        public float cx, cy, hx, hy, r;
    }

    /// <summary>
    /// World shape from the transform's position and lossyScale (rotation ignored). Registered for
    /// queries while enabled on an active object.
    /// </summary>
    public abstract class Collider2D : Behaviour
    {
        private static int nextId;
        internal readonly int physicsId = ++nextId;
        internal bool registered;

        public bool isTrigger { get; set; }
        /// <summary>
        /// Read-only and so always zero in this stub, while Unity's offset can also be set.
        /// </summary>
        public Vector2 offset { get; }

        public Bounds bounds
        {
            get
            {
                Shape2D s = GetShape();
                return new Bounds(new Vector3(s.cx, s.cy, transform.position.z), new Vector3(s.hx * 2f, s.hy * 2f, 0f));
            }
        }

        /// <summary>The point of the shape nearest to position; position itself when inside.</summary>
        public Vector2 ClosestPoint(Vector2 position)
        {
            Shape2D s = GetShape();
            float dx = position.x - s.cx, dy = position.y - s.cy;
            if (s.circle)
            {
                float d = MathF.Sqrt(dx * dx + dy * dy);
                if (d <= s.r) return position;
                return new Vector2(s.cx + dx / d * s.r, s.cy + dy / d * s.r);
            }
            return new Vector2(s.cx + Math.Clamp(dx, -s.hx, s.hx), s.cy + Math.Clamp(dy, -s.hy, s.hy));
        }

        internal abstract Shape2D GetShape();

        internal Shape2D BaseShape(out float absScaleX, out float absScaleY)
        {
            Vector3 p = transform.position;
            Vector3 scale = transform.lossyScale;
            Vector2 o = offset;
            absScaleX = MathF.Abs(scale.x);
            absScaleY = MathF.Abs(scale.y);
            return new Shape2D { cx = p.x + o.x * scale.x, cy = p.y + o.y * scale.y };
        }

        private void OnEnable()
        {
            Physics2D.Register(this);
        }

        private void OnDisable()
        {
            Physics2D.Unregister(this);
        }

        private void OnDestroy()
        {
            Physics2D.Unregister(this);
        }
    }

    public sealed class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = new Vector2(1f, 1f);

        internal override Shape2D GetShape()
        {
            Shape2D s = BaseShape(out float sx, out float sy);
            Vector2 v = size;
            s.hx = MathF.Abs(v.x) * sx * 0.5f;
            s.hy = MathF.Abs(v.y) * sy * 0.5f;
            return s;
        }
    }

    public sealed class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;

        internal override Shape2D GetShape()
        {
            Shape2D s = BaseShape(out float sx, out float sy);
            s.circle = true;
            s.r = MathF.Abs(radius) * MathF.Max(sx, sy);
            s.hx = s.hy = s.r;
            return s;
        }
    }

    public struct RaycastHit2D
    {
        internal Collider2D hitCollider;
        /// <summary>
        /// Kept internal for sorting only; Unity's RaycastHit2D exposes distance, point, normal and
        /// fraction.
        /// </summary>
        internal float hitDistance;

        public Collider2D collider => hitCollider;
    }

    public static class Physics2D
    {
        private const int DefaultMask = ~(1 << 2);
        private static readonly List<Collider2D> colliders = new List<Collider2D>();
        private static readonly bool[,] ignoredLayers = new bool[32, 32];
        private static Dictionary<long, (Collider2D, Collider2D)> overlaps = new Dictionary<long, (Collider2D, Collider2D)>();

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (layer1 < 0 || layer1 > 31 || layer2 < 0 || layer2 > 31)
            {
                throw new ArgumentOutOfRangeException(layer1 < 0 || layer1 > 31 ? nameof(layer1) : nameof(layer2));
            }
            ignoredLayers[layer1, layer2] = ignore;
            ignoredLayers[layer2, layer1] = ignore;
        }

        /// <summary>Queries always read the current transforms, so there is nothing to sync.</summary>
        public static void SyncTransforms()
        {
        }

        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask = DefaultMask)
        {
            var result = new List<Collider2D>();
            foreach (Collider2D c in Live(layerMask))
            {
                if (CircleOverlaps(c.GetShape(), point.x, point.y, radius)) result.Add(c);
            }
            return result.ToArray();
        }

        /// <summary>The query box is rotated by angle (degrees) about its centre.</summary>
        public static Collider2D[] OverlapBoxAll(Vector2 point, Vector2 size, float angle, int layerMask = DefaultMask)
        {
            float rad = angle * MathF.PI / 180f;
            float cos = MathF.Cos(rad), sin = MathF.Sin(rad);
            float hw = MathF.Abs(size.x) * 0.5f, hh = MathF.Abs(size.y) * 0.5f;
            var result = new List<Collider2D>();
            foreach (Collider2D c in Live(layerMask))
            {
                if (OrientedBoxOverlaps(c.GetShape(), point.x, point.y, hw, hh, cos, sin)) result.Add(c);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Sweeps a circle from origin along direction; colliders overlapping at the start are hit
        /// at distance 0. Sorted by distance.
        /// </summary>
        public static RaycastHit2D[] CircleCastAll(Vector2 origin, float radius, Vector2 direction, float distance, int layerMask = DefaultMask)
        {
            float len = MathF.Sqrt(direction.x * direction.x + direction.y * direction.y);
            float dx = len > 1e-6f ? direction.x / len : 0f;
            float dy = len > 1e-6f ? direction.y / len : 0f;
            float max = MathF.Max(0f, distance);
            var hits = new List<RaycastHit2D>();
            foreach (Collider2D c in Live(layerMask))
            {
                float t = CastAgainst(c.GetShape(), origin.x, origin.y, radius, dx, dy);
                if (t >= 0f && t <= max)
                {
                    hits.Add(new RaycastHit2D { hitCollider = c, hitDistance = t });
                }
            }
            return hits.OrderBy(h => h.hitDistance).ToArray();
        }

        internal static void Register(Collider2D c)
        {
            if (c.registered) return;
            c.registered = true;
            colliders.Add(c);
        }

        internal static void Unregister(Collider2D c)
        {
            if (!c.registered) return;
            c.registered = false;
            colliders.Remove(c);
        }

        /// <summary>For the core's reset between tests: forgets colliders, overlaps and the layer matrix.</summary>
        internal static void ResetState()
        {
            foreach (Collider2D c in colliders) c.registered = false;
            colliders.Clear();
            overlaps.Clear();
            Array.Clear(ignoredLayers, 0, ignoredLayers.Length);
        }

        /// <summary>
        /// Called once a frame by the frame loop: sends OnTriggerEnter2D both ways for pairs that
        /// start to overlap, where one is a trigger and one of the objects has a Rigidbody2D.
        /// </summary>
        internal static void UpdateTriggers()
        {
            List<Collider2D> live = Live(~0);
            int n = live.Count;
            var shapes = new Shape2D[n];
            var hasBody = new bool[n];
            for (int i = 0; i < n; i++)
            {
                shapes[i] = live[i].GetShape();
                hasBody[i] = live[i].GetComponent<Rigidbody2D>() != null;
            }

            var now = new Dictionary<long, (Collider2D, Collider2D)>();
            var entered = new List<(Collider2D, Collider2D)>();
            for (int i = 0; i < n; i++)
            {
                if (!hasBody[i]) continue;
                Collider2D a = live[i];
                for (int j = 0; j < n; j++)
                {
                    // Pairs of two bodies are visited once, from the lower index.
                    if (j == i || (hasBody[j] && j < i)) continue;
                    Collider2D b = live[j];
                    if (!a.isTrigger && !b.isTrigger) continue;
                    if (ReferenceEquals(a.gameObject, b.gameObject)) continue;
                    if (ignoredLayers[a.gameObject.layer & 31, b.gameObject.layer & 31]) continue;
                    if (!ShapesOverlap(shapes[i], shapes[j])) continue;
                    int lo = Math.Min(a.physicsId, b.physicsId), hi = Math.Max(a.physicsId, b.physicsId);
                    long key = ((long)lo << 32) | (uint)hi;
                    now[key] = (a, b);
                    // Only entries are reported: a pair that stops overlapping drops out of
                    // overlaps silently, whereas Unity also sends OnTriggerStay2D while a pair
                    // overlaps and OnTriggerExit2D when it separates, and does so on physics steps
                    // rather than once a frame.
                    if (!overlaps.ContainsKey(key)) entered.Add((a, b));
                }
            }
            overlaps = now;

            foreach ((Collider2D a, Collider2D b) in entered)
            {
                if (a == null || b == null) continue;
                EngineLoop.SendMessage(a.gameObject, "OnTriggerEnter2D", b);
                if (a == null || b == null) continue;
                EngineLoop.SendMessage(b.gameObject, "OnTriggerEnter2D", a);
            }
        }

        /// <summary>Enabled colliders on active objects whose layer is in the mask; drops destroyed ones.</summary>
        private static List<Collider2D> Live(int layerMask)
        {
            var result = new List<Collider2D>(colliders.Count);
            for (int i = colliders.Count - 1; i >= 0; i--)
            {
                if (colliders[i] == null)
                {
                    colliders[i].registered = false;
                    colliders.RemoveAt(i);
                }
            }
            foreach (Collider2D c in colliders)
            {
                if (!c.isActiveAndEnabled) continue;
                if ((layerMask & (1 << (c.gameObject.layer & 31))) == 0) continue;
                result.Add(c);
            }
            return result;
        }

        private static bool CircleOverlaps(Shape2D s, float px, float py, float r)
        {
            float dx = px - s.cx, dy = py - s.cy;
            if (s.circle)
            {
                float rr = r + s.r;
                return dx * dx + dy * dy <= rr * rr;
            }
            float ex = dx - Math.Clamp(dx, -s.hx, s.hx), ey = dy - Math.Clamp(dy, -s.hy, s.hy);
            return ex * ex + ey * ey <= r * r;
        }

        private static bool ShapesOverlap(Shape2D a, Shape2D b)
        {
            if (a.circle) return CircleOverlaps(b, a.cx, a.cy, a.r);
            if (b.circle) return CircleOverlaps(a, b.cx, b.cy, b.r);
            return MathF.Abs(a.cx - b.cx) <= a.hx + b.hx && MathF.Abs(a.cy - b.cy) <= a.hy + b.hy;
        }

        /// <summary>Separating axes between the rotated query box and an axis-aligned box or a circle.</summary>
        private static bool OrientedBoxOverlaps(Shape2D s, float px, float py, float hw, float hh, float cos, float sin)
        {
            float dx = s.cx - px, dy = s.cy - py;
            // Centre offset in the query box's own axes.
            float du = dx * cos + dy * sin, dv = -dx * sin + dy * cos;
            float ac = MathF.Abs(cos), as_ = MathF.Abs(sin);
            if (s.circle)
            {
                float eu = du - Math.Clamp(du, -hw, hw), ev = dv - Math.Clamp(dv, -hh, hh);
                return eu * eu + ev * ev <= s.r * s.r;
            }
            return MathF.Abs(dx) <= s.hx + hw * ac + hh * as_
                && MathF.Abs(dy) <= s.hy + hw * as_ + hh * ac
                && MathF.Abs(du) <= hw + s.hx * ac + s.hy * as_
                && MathF.Abs(dv) <= hh + s.hx * as_ + s.hy * ac;
        }

        /// <summary>Distance along the unit direction where a circle of radius r first touches the shape; -1 if never.</summary>
        private static float CastAgainst(Shape2D s, float ox, float oy, float r, float dx, float dy)
        {
            if (CircleOverlaps(s, ox, oy, r)) return 0f;
            if (dx == 0f && dy == 0f) return -1f;
            if (s.circle) return RayCircle(ox, oy, dx, dy, s.cx, s.cy, s.r + r);
            // The box grown by the circle: two crossed boxes and four corner circles.
            float best = -1f;
            best = Nearest(best, RayBox(ox, oy, dx, dy, s.cx, s.cy, s.hx + r, s.hy));
            best = Nearest(best, RayBox(ox, oy, dx, dy, s.cx, s.cy, s.hx, s.hy + r));
            best = Nearest(best, RayCircle(ox, oy, dx, dy, s.cx - s.hx, s.cy - s.hy, r));
            best = Nearest(best, RayCircle(ox, oy, dx, dy, s.cx + s.hx, s.cy - s.hy, r));
            best = Nearest(best, RayCircle(ox, oy, dx, dy, s.cx - s.hx, s.cy + s.hy, r));
            best = Nearest(best, RayCircle(ox, oy, dx, dy, s.cx + s.hx, s.cy + s.hy, r));
            return best;
        }

        private static float Nearest(float best, float t)
        {
            if (t < 0f) return best;
            return best < 0f || t < best ? t : best;
        }

        private static float RayCircle(float ox, float oy, float dx, float dy, float cx, float cy, float radius)
        {
            float mx = ox - cx, my = oy - cy;
            float c = mx * mx + my * my - radius * radius;
            if (c <= 0f) return 0f;
            float b = mx * dx + my * dy;
            if (b > 0f) return -1f;
            float disc = b * b - c;
            if (disc < 0f) return -1f;
            return MathF.Max(0f, -b - MathF.Sqrt(disc));
        }

        private static float RayBox(float ox, float oy, float dx, float dy, float cx, float cy, float hx, float hy)
        {
            float tMin = 0f, tMax = float.PositiveInfinity;
            if (!Slab(ox - cx, dx, hx, ref tMin, ref tMax)) return -1f;
            if (!Slab(oy - cy, dy, hy, ref tMin, ref tMax)) return -1f;
            return tMin;
        }

        private static bool Slab(float o, float d, float h, ref float tMin, ref float tMax)
        {
            if (d == 0f) return o >= -h && o <= h;
            float t1 = (-h - o) / d, t2 = (h - o) / d;
            if (t1 > t2) (t1, t2) = (t2, t1);
            tMin = MathF.Max(tMin, t1);
            tMax = MathF.Min(tMax, t2);
            return tMin <= tMax;
        }
    }

    /// <summary>
    /// Layer names: Unity's built-in ones plus the project's, read once from
    /// ProjectSettings/TagManager.txt next to the game ("8 Name" per line).
    /// </summary>
    public struct LayerMask
    {
        private static Dictionary<string, int> layers;

        public static int NameToLayer(string layerName)
        {
            if (layerName == null) return -1;
            return Layers().TryGetValue(layerName, out int layer) ? layer : -1;
        }

        private static Dictionary<string, int> Layers()
        {
            if (layers != null) return layers;
            var map = new Dictionary<string, int>(StringComparer.Ordinal)
            {
                { "Default", 0 }, { "TransparentFX", 1 }, { "Ignore Raycast", 2 }, { "Water", 4 }, { "UI", 5 },
            };
            string path = Path.Combine(AppContext.BaseDirectory, "ProjectSettings", "TagManager.txt");
            if (File.Exists(path))
            {
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    int space = line.IndexOfAny(new[] { ' ', '\t' });
                    if (space <= 0 || !int.TryParse(line.Substring(0, space), out int number)) continue;
                    string name = line.Substring(space + 1).Trim();
                    if (number < 0 || number > 31 || name.Length == 0 || map.ContainsKey(name)) continue;
                    map[name] = number;
                }
            }
            layers = map;
            return layers;
        }
    }
}
