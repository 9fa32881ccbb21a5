// Stand-in for UnityEngine (CoreModule): Matrix4x4 (affine transforms only).
namespace UnityEngine
{
    /// <summary>
    /// Holds only the top three rows of an affine matrix, built by TRS from the rotated scale axes
    /// and the position.
    /// </summary>
    public struct Matrix4x4
    {
        // Rows 0..2 of an affine matrix; row 3 is (0, 0, 0, 1).
        internal float m00, m01, m02, m03;
        internal float m10, m11, m12, m13;
        internal float m20, m21, m22, m23;

        internal static Matrix4x4 TRS(Vector3 pos, Quaternion rot, Vector3 scale)
        {
            Vector3 cx = rot * new Vector3(scale.x, 0f, 0f);
            Vector3 cy = rot * new Vector3(0f, scale.y, 0f);
            Vector3 cz = rot * new Vector3(0f, 0f, scale.z);
            Matrix4x4 m = default;
            m.m00 = cx.x; m.m01 = cy.x; m.m02 = cz.x; m.m03 = pos.x;
            m.m10 = cx.y; m.m11 = cy.y; m.m12 = cz.y; m.m13 = pos.y;
            m.m20 = cx.z; m.m21 = cy.z; m.m22 = cz.z; m.m23 = pos.z;
            return m;
        }

        /// <summary>
        /// The product assumes both bottom rows are (0, 0, 0, 1), where Unity multiplies full 4×4
        /// matrices.
        /// </summary>
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            Matrix4x4 m = default;
            m.m00 = a.m00 * b.m00 + a.m01 * b.m10 + a.m02 * b.m20;
            m.m01 = a.m00 * b.m01 + a.m01 * b.m11 + a.m02 * b.m21;
            m.m02 = a.m00 * b.m02 + a.m01 * b.m12 + a.m02 * b.m22;
            m.m03 = a.m00 * b.m03 + a.m01 * b.m13 + a.m02 * b.m23 + a.m03;
            m.m10 = a.m10 * b.m00 + a.m11 * b.m10 + a.m12 * b.m20;
            m.m11 = a.m10 * b.m01 + a.m11 * b.m11 + a.m12 * b.m21;
            m.m12 = a.m10 * b.m02 + a.m11 * b.m12 + a.m12 * b.m22;
            m.m13 = a.m10 * b.m03 + a.m11 * b.m13 + a.m12 * b.m23 + a.m13;
            m.m20 = a.m20 * b.m00 + a.m21 * b.m10 + a.m22 * b.m20;
            m.m21 = a.m20 * b.m01 + a.m21 * b.m11 + a.m22 * b.m21;
            m.m22 = a.m20 * b.m02 + a.m21 * b.m12 + a.m22 * b.m22;
            m.m23 = a.m20 * b.m03 + a.m21 * b.m13 + a.m22 * b.m23 + a.m23;
            return m;
        }

        public Vector3 MultiplyPoint3x4(Vector3 point)
        {
            return new Vector3(
                m00 * point.x + m01 * point.y + m02 * point.z + m03,
                m10 * point.x + m11 * point.y + m12 * point.z + m13,
                m20 * point.x + m21 * point.y + m22 * point.z + m23);
        }
    }
}
