/*
 * Stand-in for Unity's math types: vectors, quaternion, colour and the column-vector 4x4 matrix.
 * The matrix keeps Unity's element layout in a System.Numerics.Matrix4x4, whose product, inverse
 * and determinant are plain matrix algebra whatever the convention.
 */
using System;
using Num = System.Numerics;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Vector3Int : IEquatable<Vector3Int>
    {
        public int x, y, z;
        public Vector3Int(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public bool Equals(Vector3Int other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is Vector3Int other && Equals(other);
        public override int GetHashCode() => (x, y, z).GetHashCode();
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        private Num.Quaternion N => new Num.Quaternion(x, y, z, w);
        private static Quaternion U(Num.Quaternion q) => new Quaternion(q.X, q.Y, q.Z, q.W);

        /// <summary>Rotation about the y axis by the given degrees, as a yaw.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            U(Num.Quaternion.CreateFromYawPitchRoll(y * (float)Math.PI / 180f, x * (float)Math.PI / 180f, z * (float)Math.PI / 180f));
        public static Quaternion Inverse(Quaternion q) => U(Num.Quaternion.Inverse(q.N));
        public static Quaternion operator *(Quaternion a, Quaternion b) => U(Num.Quaternion.Concatenate(b.N, a.N));
    }

    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
        public bool Equals(Color other) => r == other.r && g == other.g && b == other.b && a == other.a;
        public override bool Equals(object obj) => obj is Color other && Equals(other);
        public override int GetHashCode() => (r, g, b, a).GetHashCode();
        public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
    }

    public struct Matrix4x4
    {
        private Num.Matrix4x4 _m;
        private Matrix4x4(Num.Matrix4x4 m) { _m = m; }

        public static Matrix4x4 identity => new Matrix4x4(Num.Matrix4x4.Identity);

        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            // Unity's column-vector layout is the transpose of System.Numerics' row-vector one.
            Num.Matrix4x4 rowVector = Num.Matrix4x4.CreateScale(scale.x, scale.y, scale.z)
                * Num.Matrix4x4.CreateFromQuaternion(new Num.Quaternion(rotation.x, rotation.y, rotation.z, rotation.w))
                * Num.Matrix4x4.CreateTranslation(position.x, position.y, position.z);
            return new Matrix4x4(Num.Matrix4x4.Transpose(rowVector));
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4(a._m * b._m);
        public float determinant => _m.GetDeterminant();
        public Matrix4x4 inverse => Num.Matrix4x4.Invert(_m, out var result) ? new Matrix4x4(result) : default;

        public bool ValidTRS()
        {
            if (_m.M41 != 0f || _m.M42 != 0f || _m.M43 != 0f || _m.M44 != 1f) return false;
            return Num.Matrix4x4.Decompose(Num.Matrix4x4.Transpose(_m), out _, out _, out _);
        }

        public Vector4 GetColumn(int index) => index switch
        {
            0 => new Vector4(_m.M11, _m.M21, _m.M31, _m.M41),
            1 => new Vector4(_m.M12, _m.M22, _m.M32, _m.M42),
            2 => new Vector4(_m.M13, _m.M23, _m.M33, _m.M43),
            3 => new Vector4(_m.M14, _m.M24, _m.M34, _m.M44),
            _ => throw new IndexOutOfRangeException(),
        };

        /// <summary>
        /// Only the top three rows are applied: the bottom row is ignored and nothing is divided by
        /// w. Unity's MultiplyPoint divides the result by w so that it can handle projective
        /// matrices, so this stub behaves like Unity's MultiplyPoint3x4. For a matrix whose bottom
        /// row is not (0, 0, 0, 1), it gives a different point than Unity.
        /// </summary>
        public Vector3 MultiplyPoint(Vector3 p) => new Vector3(
            _m.M11 * p.x + _m.M12 * p.y + _m.M13 * p.z + _m.M14,
            _m.M21 * p.x + _m.M22 * p.y + _m.M23 * p.z + _m.M24,
            _m.M31 * p.x + _m.M32 * p.y + _m.M33 * p.z + _m.M34);
    }

    public static class Mathf
    {
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static float Abs(float f) => Math.Abs(f);
    }
}
