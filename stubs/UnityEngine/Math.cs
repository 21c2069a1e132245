// Stand-in for the Unity engine's Vector3, Vector4, Quaternion, Matrix4x4 and Color32.
using System;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public float this[int index]
        {
            get { return index == 0 ? x : index == 1 ? y : index == 2 ? z : throw new IndexOutOfRangeException(); }
            set
            {
                if (index == 0) x = value;
                else if (index == 1) y = value;
                else if (index == 2) z = value;
                else throw new IndexOutOfRangeException();
            }
        }

        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }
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

        public static Quaternion identity { get { return new Quaternion(0, 0, 0, 1); } }

        public float this[int index]
        {
            get { return index == 0 ? x : index == 1 ? y : index == 2 ? z : index == 3 ? w : throw new IndexOutOfRangeException(); }
            set
            {
                if (index == 0) x = value;
                else if (index == 1) y = value;
                else if (index == 2) z = value;
                else if (index == 3) w = value;
                else throw new IndexOutOfRangeException();
            }
        }
    }

    /// <summary>
    /// Column-major: element (row, column) is this[row + 4 * column].
    /// </summary>
    public unsafe struct Matrix4x4
    {
        /// <summary>
        /// Unity's Matrix4x4 exposes sixteen public float fields, m00 to m33, but this stub keeps a
        /// private fixed buffer, so code using it can reach elements only through the indexer.
        /// </summary>
        private fixed float m[16];

        public Matrix4x4(Vector4 column0, Vector4 column1, Vector4 column2, Vector4 column3)
        {
            Vector4[] columns = { column0, column1, column2, column3 };
            for (int c = 0; c < 4; c++)
            {
                m[4 * c] = columns[c].x;
                m[4 * c + 1] = columns[c].y;
                m[4 * c + 2] = columns[c].z;
                m[4 * c + 3] = columns[c].w;
            }
        }

        public float this[int index]
        {
            get { if (index < 0 || index > 15) throw new IndexOutOfRangeException(); return m[index]; }
            set { if (index < 0 || index > 15) throw new IndexOutOfRangeException(); m[index] = value; }
        }

        public static Matrix4x4 zero { get { return new Matrix4x4(); } }

        public static Matrix4x4 identity
        {
            get { return new Matrix4x4(new Vector4(1, 0, 0, 0), new Vector4(0, 1, 0, 0), new Vector4(0, 0, 1, 0), new Vector4(0, 0, 0, 1)); }
        }

        /// <summary>
        /// Translation, then rotation, then scale: columns 0 to 2 are the rotated axes times the
        /// scale, column 3 the translation.
        /// </summary>
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            float x = q.x, y = q.y, z = q.z, w = q.w;
            return new Matrix4x4(
                new Vector4((1 - 2 * (y * y + z * z)) * s.x, 2 * (x * y + z * w) * s.x, 2 * (x * z - y * w) * s.x, 0),
                new Vector4(2 * (x * y - z * w) * s.y, (1 - 2 * (x * x + z * z)) * s.y, 2 * (y * z + x * w) * s.y, 0),
                new Vector4(2 * (x * z + y * w) * s.z, 2 * (y * z - x * w) * s.z, (1 - 2 * (x * x + y * y)) * s.z, 0),
                new Vector4(pos.x, pos.y, pos.z, 1));
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }
}
