// Stand-in for the Unity engine: vector, rotation, colour and math value types, written from
// what the game calls; not Unity's source.
using System;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 up => new Vector2(0f, 1f);
        public static Vector2 right => new Vector2(1f, 0f);
        public static Vector2 left => new Vector2(-1f, 0f);

        public float sqrMagnitude => x * x + y * y;

        public float magnitude => (float)Math.Sqrt(x * x + y * y);

        /// <summary>Unit vector in the same direction, or zero when the length is below 1e-5.</summary>
        public Vector2 normalized
        {
            get
            {
                Vector2 result = this;
                result.Normalize();
                return result;
            }
        }

        public void Normalize()
        {
            float length = magnitude;
            if (length > 1e-5f)
            {
                x /= length;
                y /= length;
            }
            else
            {
                x = 0f;
                y = 0f;
            }
        }

        public static float Distance(Vector2 a, Vector2 b)
        {
            return (a - b).magnitude;
        }

        public static float SqrMagnitude(Vector2 vector)
        {
            return vector.x * vector.x + vector.y * vector.y;
        }

        public static Vector2 Min(Vector2 a, Vector2 b)
        {
            return new Vector2(Math.Min(a.x, b.x), Math.Min(a.y, b.y));
        }

        public static Vector2 Max(Vector2 a, Vector2 b)
        {
            return new Vector2(Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        }

        /// <summary>Steps from current toward target by at most maxDistanceDelta, never overshooting.</summary>
        public static Vector2 MoveTowards(Vector2 current, Vector2 target, float maxDistanceDelta)
        {
            Vector2 delta = target - current;
            float distance = delta.magnitude;
            if (distance <= maxDistanceDelta || distance == 0f)
            {
                return target;
            }
            return current + delta / distance * maxDistanceDelta;
        }

        public static Vector2 operator +(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x + b.x, a.y + b.y);
        }

        public static Vector2 operator -(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x - b.x, a.y - b.y);
        }

        public static Vector2 operator *(Vector2 a, float d)
        {
            return new Vector2(a.x * d, a.y * d);
        }

        public static Vector2 operator /(Vector2 a, float d)
        {
            return new Vector2(a.x / d, a.y / d);
        }

        public static implicit operator Vector2(Vector3 v)
        {
            return new Vector2(v.x, v.y);
        }

        public static implicit operator Vector3(Vector2 v)
        {
            return new Vector3(v.x, v.y, 0f);
        }

        public override bool Equals(object obj)
        {
            return obj is Vector2 other && x.Equals(other.x) && y.Equals(other.y);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(x, y);
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;

        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        /// <summary>Unit vector in the same direction, or zero when the length is below 1e-5.</summary>
        public Vector3 normalized
        {
            get
            {
                float length = magnitude;
                return length > 1e-5f ? this / length : zero;
            }
        }

        /// <summary>Component-wise product.</summary>
        public static Vector3 Scale(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator *(Vector3 a, float d)
        {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }

        public static Vector3 operator /(Vector3 a, float d)
        {
            return new Vector3(a.x / d, a.y / d, a.z / d);
        }

        /// <summary>True when the vectors differ by less than 1e-5 in length.</summary>
        public static bool operator ==(Vector3 a, Vector3 b)
        {
            return (a - b).sqrMagnitude < 1e-10f;
        }

        public static bool operator !=(Vector3 a, Vector3 b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is Vector3 other && x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(x, y, z);
        }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>Angles in degrees, each in [0, 360).</summary>
        public Vector3 eulerAngles
        {
            get
            {
                // Rotation matrix entries of R = Ry * Rx * Rz (z applied first, then x, then y),
                // scaled so a quaternion that drifted from unit length still reads correctly.
                double qx = x, qy = y, qz = z, qw = w;
                double s = 2.0 / (qx * qx + qy * qy + qz * qz + qw * qw);
                double m00 = 1.0 - s * (qy * qy + qz * qz);
                double m02 = s * (qx * qz + qw * qy);
                double m10 = s * (qx * qy + qw * qz);
                double m11 = 1.0 - s * (qx * qx + qz * qz);
                double m12 = s * (qy * qz - qw * qx);
                double m20 = s * (qx * qz - qw * qy);
                double m22 = 1.0 - s * (qx * qx + qy * qy);
                double cosX = Math.Sqrt(m10 * m10 + m11 * m11);
                double ex = Math.Atan2(-m12, cosX);
                double ey;
                double ez;
                if (cosX > 5e-4)
                {
                    ey = Math.Atan2(m02, m22);
                    ez = Math.Atan2(m10, m11);
                }
                else
                {
                    // Gimbal lock: only y + z (or y - z) is defined, so z is taken as 0.
                    ey = Math.Atan2(-m20, m00);
                    ez = 0.0;
                }
                return new Vector3(WrapDegrees(ex), WrapDegrees(ey), WrapDegrees(ez));
            }
        }

        /// <summary>Rotation by z degrees about z, then x about x, then y about y.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            double hx = x * Mathf.Deg2Rad * 0.5;
            double hy = y * Mathf.Deg2Rad * 0.5;
            double hz = z * Mathf.Deg2Rad * 0.5;
            Quaternion qx = new Quaternion((float)Math.Sin(hx), 0f, 0f, (float)Math.Cos(hx));
            Quaternion qy = new Quaternion(0f, (float)Math.Sin(hy), 0f, (float)Math.Cos(hy));
            Quaternion qz = new Quaternion(0f, 0f, (float)Math.Sin(hz), (float)Math.Cos(hz));
            return qy * qx * qz;
        }

        public static Quaternion Euler(Vector3 euler)
        {
            return Euler(euler.x, euler.y, euler.z);
        }

        /// <summary>Combined rotation: rhs is applied first, then lhs.</summary>
        public static Quaternion operator *(Quaternion lhs, Quaternion rhs)
        {
            return new Quaternion(
                lhs.w * rhs.x + lhs.x * rhs.w + lhs.y * rhs.z - lhs.z * rhs.y,
                lhs.w * rhs.y - lhs.x * rhs.z + lhs.y * rhs.w + lhs.z * rhs.x,
                lhs.w * rhs.z + lhs.x * rhs.y - lhs.y * rhs.x + lhs.z * rhs.w,
                lhs.w * rhs.w - lhs.x * rhs.x - lhs.y * rhs.y - lhs.z * rhs.z);
        }

        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            // v' = v + 2w(q x v) + 2 q x (q x v), with q the vector part of the rotation.
            float tx = 2f * (rotation.y * point.z - rotation.z * point.y);
            float ty = 2f * (rotation.z * point.x - rotation.x * point.z);
            float tz = 2f * (rotation.x * point.y - rotation.y * point.x);
            return new Vector3(
                point.x + rotation.w * tx + rotation.y * tz - rotation.z * ty,
                point.y + rotation.w * ty + rotation.z * tx - rotation.x * tz,
                point.z + rotation.w * tz + rotation.x * ty - rotation.y * tx);
        }

        private static float WrapDegrees(double radians)
        {
            float degrees = (float)(radians * (180.0 / Math.PI)) % 360f;
            if (degrees < 0f)
            {
                degrees += 360f;
            }
            // Also turns -0 into 0 and a sum rounded up to 360 into 0.
            return degrees >= 360f || degrees == 0f ? 0f : degrees;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public Color(float r, float g, float b)
            : this(r, g, b, 1f)
        {
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color red => new Color(1f, 0f, 0f, 1f);

        /// <summary>Blends every channel, alpha included; t is clamped to [0, 1].</summary>
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(
                a.r + (b.r - a.r) * t,
                a.g + (b.g - a.g) * t,
                a.b + (b.b - a.b) * t,
                a.a + (b.a - a.a) * t);
        }
    }

    public struct Color32
    {
        /// <summary>
        /// This stub's constructor keeps none of the four bytes, and the struct holds no channel
        /// fields, unlike Unity's Color32, which stores r, g, b and a.
        /// </summary>
        public Color32(byte r, byte g, byte b, byte a)
        {
        }
    }

    public struct Rect
    {
        /// <summary>
        /// This stub drops x and y, so the rect keeps only its size, unlike Unity's Rect, which
        /// also stores its position.
        /// </summary>
        public Rect(float x, float y, float width, float height)
        {
            this.width = width;
            this.height = height;
        }

        public float width { get; set; }
        public float height { get; set; }
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 center { get; set; }

        /// <summary>Half of size.</summary>
        public Vector3 extents { get; set; }

        public Vector3 size
        {
            get => extents * 2f;
        }

        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        /// <summary>Grows these bounds to also cover other.</summary>
        public void Encapsulate(Bounds other)
        {
            Vector3 lo = min;
            Vector3 hi = max;
            Vector3 otherLo = other.min;
            Vector3 otherHi = other.max;
            Vector3 newLo = new Vector3(Math.Min(lo.x, otherLo.x), Math.Min(lo.y, otherLo.y), Math.Min(lo.z, otherLo.z));
            Vector3 newHi = new Vector3(Math.Max(hi.x, otherHi.x), Math.Max(hi.y, otherHi.y), Math.Max(hi.z, otherHi.z));
            center = (newLo + newHi) * 0.5f;
            extents = (newHi - newLo) * 0.5f;
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public const float Rad2Deg = (float)(180.0 / Math.PI);

        public static float Abs(float value)
        {
            return Math.Abs(value);
        }

        public static float Min(float a, float b)
        {
            return a < b ? a : b;
        }

        public static int Min(int a, int b)
        {
            return a < b ? a : b;
        }

        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }

        public static int Max(int a, int b)
        {
            return a > b ? a : b;
        }

        public static float Clamp(float value, float min, float max)
        {
            if (value < min)
            {
                return min;
            }
            return value > max ? max : value;
        }

        public static int Clamp(int value, int min, int max)
        {
            if (value < min)
            {
                return min;
            }
            return value > max ? max : value;
        }

        public static float Clamp01(float value)
        {
            return Clamp(value, 0f, 1f);
        }

        /// <summary>Interpolates from a to b; t is clamped to [0, 1].</summary>
        public static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * Clamp01(t);
        }

        /// <summary>Eases from 'from' to 'to' with zero slope at both ends; t is clamped to [0, 1].</summary>
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = t * t * (3f - 2f * t);
            return from + (to - from) * t;
        }

        /// <summary>Steps current toward target by at most maxDelta, never overshooting.</summary>
        public static float MoveTowards(float current, float target, float maxDelta)
        {
            if (Math.Abs(target - current) <= maxDelta)
            {
                return target;
            }
            return current + Math.Sign(target - current) * maxDelta;
        }

        /// <summary>Rounds to the nearest integer; halves go to the even one.</summary>
        public static int RoundToInt(float value)
        {
            return (int)Math.Round(value);
        }

        public static int FloorToInt(float value)
        {
            return (int)Math.Floor(value);
        }

        public static float Sin(float radians)
        {
            return (float)Math.Sin(radians);
        }

        public static float Atan2(float y, float x)
        {
            return (float)Math.Atan2(y, x);
        }

        /// <summary>True when a and b differ by less than a millionth of the larger magnitude.</summary>
        public static bool Approximately(float a, float b)
        {
            float tolerance = Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
            return Math.Abs(b - a) < tolerance;
        }
    }

    public static class Random
    {
        private const int DefaultSeed = 0;
        private static readonly object Gate = new object();
        /// <summary>
        /// The generator starts from a fixed seed, and ResetState restores that seed, so every run
        /// gives the same sequence. Unity's starting seed differs between runs. The values here
        /// come from System.Random, not from Unity's own generator.
        /// </summary>
        private static System.Random generator = new System.Random(DefaultSeed);

        /// <summary>A float in [0, 1], both ends included.</summary>
        public static float value
        {
            get
            {
                lock (Gate)
                {
                    return NextInclusive();
                }
            }
        }

        /// <summary>A float between min and max, both ends included.</summary>
        public static float Range(float min, float max)
        {
            lock (Gate)
            {
                return min + (max - min) * NextInclusive();
            }
        }

        /// <summary>An int in [min, max); min when the two are equal. A reversed range gives (max, min].</summary>
        public static int Range(int min, int max)
        {
            if (min == max)
            {
                return min;
            }
            lock (Gate)
            {
                return min < max ? generator.Next(min, max) : min - generator.Next(0, min - max);
            }
        }

        /// <summary>Re-creates the generator so each test starts from the same sequence.</summary>
        internal static void ResetState()
        {
            lock (Gate)
            {
                generator = new System.Random(DefaultSeed);
            }
        }

        private static float NextInclusive()
        {
            // Next() is in [0, int.MaxValue - 1], so dividing by its maximum reaches 1 exactly.
            return (float)(generator.Next() / (double)(int.MaxValue - 1));
        }
    }
}
