/*
 * Value types exchanged with native code: vectors, quaternions, a transform and an angle. The
 * vector operators work per component, with products acting as per-axis scaling. Quaternions
 * compose with the Hamilton product, invert by conjugate over squared length, and rotate a vector
 * by sandwiching it as a pure quaternion. ToString prints at most three decimals.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Passed by value and by pointer to native code: the float fields keep this order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        /// <summary>
        /// These are fields of a struct type, so every read hands out a copy and callers cannot
        /// alter the shared value.
        /// </summary>
        public static readonly Vector3 Zero = new Vector3(0, 0, 0);
        public static readonly Vector3 Up = new Vector3(0, 1, 0);

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 operator -(Vector3 v)
        {
            return new Vector3(-v.X, -v.Y, -v.Z);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public static Vector3 operator *(Vector3 v, float f)
        {
            return new Vector3(v.X * f, v.Y * f, v.Z * f);
        }

        public static Vector3 operator /(Vector3 v, float f)
        {
            return new Vector3(v.X / f, v.Y / f, v.Z / f);
        }

        /// <summary>
        /// Component-wise product, as used for scaling.
        /// </summary>
        public static Vector3 operator *(Vector3 a, Vector3 b)
        {
            // For example, (1, 2, 3) × (2, 2, 2) gives (2, 4, 6).
            return new Vector3(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
        }

        public override string ToString()
        {
            // "0.###" keeps up to three decimals and drops trailing zeros, so 0.5 prints as "0.5"
            // and 1.23456 as "1.235". The decimal separator follows the current culture.
            return string.Format("({0:0.###}, {1:0.###}, {2:0.###})", X, Y, Z);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Vector4
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public Vector4(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        /// <summary>
        /// Handy for points (w = 1) or directions (w = 0).
        /// </summary>
        public Vector4(Vector3 v, float w) : this(v.X, v.Y, v.Z, w)
        {
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Quaternion
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        /// <summary>
        /// X, Y and Z keep their default of 0.
        /// </summary>
        public static readonly Quaternion Identity = new Quaternion { W = 1 };

        public static Quaternion FromAngleAxis(Angle angle, Vector3 axis)
        {
            // Dividing the sine by the axis length normalises any nonzero axis. A zero axis
            // divides by zero. For π about Up, half is π/2, which gives about (0, 1, 0, 0).
            float half = angle.Radians / 2;
            float length = (float)Math.Sqrt(axis.X * axis.X + axis.Y * axis.Y + axis.Z * axis.Z);
            float s = (float)Math.Sin(half) / length;
            return new Quaternion { X = axis.X * s, Y = axis.Y * s, Z = axis.Z * s, W = (float)Math.Cos(half) };
        }

        public Quaternion Inverse()
        {
            // Conjugate over squared length, so non-unit quaternions invert correctly too. For a
            // unit quaternion this is just the conjugate.
            float lengthSquared = X * X + Y * Y + Z * Z + W * W;
            return new Quaternion { X = -X / lengthSquared, Y = -Y / lengthSquared, Z = -Z / lengthSquared, W = W / lengthSquared };
        }

        /// <summary>
        /// The rotation by b followed by the rotation by a.
        /// </summary>
        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            // The product is not commutative: swapping a and b changes the result unless the
            // rotations share an axis.
            return new Quaternion
            {
                X = a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                Y = a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
                Z = a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
                W = a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z,
            };
        }

        /// <summary>
        /// Rotates v.
        /// </summary>
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // The vector becomes a quaternion with W = 0, and the W of the result is dropped.
            // Because Inverse divides by the squared length, the length of q cancels out. A half
            // turn about Up maps (1, 0, 0) to about (-1, 0, 0).
            var r = q * new Quaternion { X = v.X, Y = v.Y, Z = v.Z } * q.Inverse();
            return new Vector3(r.X, r.Y, r.Z);
        }

        public override string ToString()
        {
            return string.Format("({0:0.###}, {1:0.###}, {2:0.###}, {3:0.###})", X, Y, Z, W);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Transform
    {
        /// <summary>
        /// Sequential layout fixes the field order for native use: Translation, then Rotation, then
        /// Scale.
        /// </summary>
        public Vector3 Translation;
        public Quaternion Rotation;
        public Vector3 Scale;
    }

    public struct Angle
    {
        public static readonly Angle Pi = FromRadians((float)Math.PI);

        /// <summary>
        /// Only FromRadians sets this, and default(Angle) is 0 radians.
        /// </summary>
        public float Radians { get; private set; }

        public static Angle FromRadians(float radians)
        {
            return new Angle { Radians = radians };
        }
    }

    public static class GameMath
    {
        public static float Abs(float value)
        {
            return Math.Abs(value);
        }
    }
}
