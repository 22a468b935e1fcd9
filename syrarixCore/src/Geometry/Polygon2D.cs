/*
 * Polygon2D stores one polygon as a flat float array of alternating x and y values and answers
 * area, winding and containment questions over it. SignedArea drives both Area and IsClockwise,
 * and Reverse flips its sign by reordering vertices in place. The instance ContainsPoint forwards
 * its own array and vertex count to a static even-odd crossing test that also works on raw arrays.
 */
namespace syrarix.Core.Geometry
{
    public class Polygon2D
    {
        // Interleaved array: [x0, y0, x1, y1, ...]
        public float[]? XY { get; set; }

        /// <summary>
        /// An odd-length array drops its trailing value: 7 floats give 3 vertices.
        /// </summary>
        public int Count => XY != null ? XY.Length / 2 : 0;

        public Polygon2D() { }

        public Polygon2D(float[] xy)
        {
            XY = xy;
        }

        public Polygon2D(double[] xCoords, double[] yCoords)
        {
            if (xCoords == null || yCoords == null) throw new System.ArgumentNullException();
            // Extra entries in the longer array are ignored, and each double is narrowed to float.
            int count = System.Math.Min(xCoords.Length, yCoords.Length);
            XY = new float[count * 2];
            for (int i = 0; i < count; i++)
            {
                XY[i * 2] = (float)xCoords[i];
                XY[i * 2 + 1] = (float)yCoords[i];
            }
        }

        public float SignedArea
        {
            get
            {
                // Fewer than 3 vertices encloses no area, so 0 is returned.
                if (XY == null || Count < 3) return 0f;
                int n = Count;
                float sum = 0f;
                for (int i = 0; i < n; i++)
                {
                    // j wraps to 0 on the last vertex, which closes the ring. For
                    // (0,0),(1,0),(1,1),(0,1) the sum is 2, so SignedArea is 1 and IsClockwise is
                    // false.
                    int j = (i + 1) % n;
                    sum += XY[i * 2] * XY[j * 2 + 1];
                    sum -= XY[j * 2] * XY[i * 2 + 1];
                }
                return sum * 0.5f;
            }
        }

        public float Area => System.Math.Abs(SignedArea);

        public bool IsClockwise => SignedArea < 0f;

        public void Reverse()
        {
            if (XY == null || Count < 2) return;
            int n = Count;
            // Swaps vertex i with its mirror n-1-i; for odd n the middle vertex stays put.
            for (int i = 0; i < n / 2; i++)
            {
                int j = n - 1 - i;
                float tx = XY[i * 2];
                float ty = XY[i * 2 + 1];
                XY[i * 2] = XY[j * 2];
                XY[i * 2 + 1] = XY[j * 2 + 1];
                XY[j * 2] = tx;
                XY[j * 2 + 1] = ty;
            }
        }

        public bool ContainsPoint(float px, float py)
        {
            return ContainsPoint(XY, Count, px, py);
        }

        public static bool ContainsPoint(float[]? polyXY, int count, float px, float py)
        {
            if (polyXY == null || count < 3) return false;
            bool inside = false;
            int i = 0, j = count - 1;
            while (i < count)
            {
                float xi = polyXY[i * 2], yi = polyXY[i * 2 + 1];
                float xj = polyXY[j * 2], yj = polyXY[j * 2 + 1];
                // An edge counts only if it straddles py, so yi differs from yj and the division
                // is defined.
                if (((yi > py) != (yj > py)) &&
                    (px < (xj - xi) * (py - yi) / (yj - yi) + xi))
                    inside = !inside;
                j = i++;
            }
            return inside;
        }

        /// <summary>
        /// No bounds check is made; a null XY throws NullReferenceException.
        /// </summary>
        public float GetX(int i) => XY![i * 2];
        public float GetY(int i) => XY![i * 2 + 1];
    }
}
