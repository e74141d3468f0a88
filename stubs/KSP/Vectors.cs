// Stand-in for the game's double-precision vectors: Vector3d (global namespace) and
// UnityEngine.Vector2d. A plain stand-in holding only what the add-on and the start use.
using System;

/// <summary>
/// Double-precision 3-D vectors with component-wise arithmetic, dot and cross products, length and
/// normalizing; they widen implicitly from Unity's float Vector3 and narrow back only by an
/// explicit cast that rounds each component to float, and a 2-D double vector below offers length
/// and arithmetic.
/// </summary>
public struct Vector3d
{
    public double x, y, z;

    public Vector3d(double x, double y, double z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3d zero
    {
        get { return new Vector3d(0.0, 0.0, 0.0); }
    }

    public double sqrMagnitude
    {
        get { return x * x + y * y + z * z; }
    }

    public double magnitude
    {
        get { return Math.Sqrt(x * x + y * y + z * z); }
    }

    // The vector scaled to length 1; the zero vector stays zero.
    public Vector3d normalized
    {
        get
        {
            double length = magnitude;
            return length > 0.0 ? this / length : zero;
        }
    }

    public static double Dot(Vector3d a, Vector3d b)
    {
        return a.x * b.x + a.y * b.y + a.z * b.z;
    }

    public static Vector3d Cross(Vector3d a, Vector3d b)
    {
        return new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    public static Vector3d operator +(Vector3d a, Vector3d b)
    {
        return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    }

    public static Vector3d operator -(Vector3d a, Vector3d b)
    {
        return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public static Vector3d operator -(Vector3d a)
    {
        return new Vector3d(-a.x, -a.y, -a.z);
    }

    public static Vector3d operator *(Vector3d a, double d)
    {
        return new Vector3d(a.x * d, a.y * d, a.z * d);
    }

    public static Vector3d operator /(Vector3d a, double d)
    {
        return new Vector3d(a.x / d, a.y / d, a.z / d);
    }

    public static implicit operator Vector3d(UnityEngine.Vector3 v)
    {
        return new Vector3d(v.x, v.y, v.z);
    }

    public static explicit operator UnityEngine.Vector3(Vector3d v)
    {
        return new UnityEngine.Vector3((float)v.x, (float)v.y, (float)v.z);
    }
}

namespace UnityEngine
{
    public struct Vector2d
    {
        public double x, y;

        public Vector2d(double x, double y)
        {
            this.x = x;
            this.y = y;
        }

        public double magnitude
        {
            get { return Math.Sqrt(x * x + y * y); }
        }

        public static Vector2d operator +(Vector2d a, Vector2d b)
        {
            return new Vector2d(a.x + b.x, a.y + b.y);
        }

        public static Vector2d operator -(Vector2d a, Vector2d b)
        {
            return new Vector2d(a.x - b.x, a.y - b.y);
        }

        public static Vector2d operator *(Vector2d a, double d)
        {
            return new Vector2d(a.x * d, a.y * d);
        }

        public static Vector2d operator /(Vector2d a, double d)
        {
            return new Vector2d(a.x / d, a.y / d);
        }
    }
}
