// Stand-in for Rhino's Transform (RhinoCommon Rhino.Geometry): a 4x4 matrix with real arithmetic.
namespace Rhino.Geometry
{
    public struct Transform : IEquatable<Transform>
    {
        public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;

        public Transform(double diagonal) : this()
        {
            M00 = M11 = M22 = M33 = diagonal;
        }

        public static Transform Identity => new Transform(1.0);
        public static Transform ZeroTransformation => new Transform(0.0);
        public static Transform Unset
        {
            get { var t = new Transform(); for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) t[r, c] = RhinoMath.UnsetValue; return t; }
        }

        public double this[int row, int column]
        {
            // Out-of-range indices do not throw here. A row or column of 3 or more reads from row
            // or column 3. The setter uses row * 4 + column, so row 0 with column 5 writes M11,
            // and anything past 14 writes M33. Rhino throws IndexOutOfRangeException instead.
            get => row switch
            {
                0 => column switch { 0 => M00, 1 => M01, 2 => M02, _ => M03 },
                1 => column switch { 0 => M10, 1 => M11, 2 => M12, _ => M13 },
                2 => column switch { 0 => M20, 1 => M21, 2 => M22, _ => M23 },
                _ => column switch { 0 => M30, 1 => M31, 2 => M32, _ => M33 },
            };
            set
            {
                switch (row * 4 + column)
                {
                    case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break;
                    case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break;
                    case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break;
                    case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; default: M33 = value; break;
                }
            }
        }

        public bool IsValid
        {
            get { for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) if (!RhinoMath.IsValidDouble(this[r, c])) return false; return true; }
        }
        public bool IsIdentity => this == Identity;

        public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);
        public static Transform Translation(double dx, double dy, double dz)
        {
            var t = Identity; t.M03 = dx; t.M13 = dy; t.M23 = dz; return t;
        }

        public static Transform Scale(Point3d anchor, double scaleFactor)
        {
            var t = Identity;
            t.M00 = t.M11 = t.M22 = scaleFactor;
            t.M03 = anchor.X * (1 - scaleFactor); t.M13 = anchor.Y * (1 - scaleFactor); t.M23 = anchor.Z * (1 - scaleFactor);
            return t;
        }

        /// <summary>Scales by the factors along the plane's axes, about its origin.</summary>
        public static Transform Scale(Plane plane, double xScaleFactor, double yScaleFactor, double zScaleFactor)
        {
            var s = Identity; s.M00 = xScaleFactor; s.M11 = yScaleFactor; s.M22 = zScaleFactor;
            return FrameToWorld(plane) * s * Inverse(FrameToWorld(plane));
        }

        /// <summary>Rotation by an angle in radians about an axis through a center point (right-hand rule).</summary>
        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            var a = rotationAxis;
            if (!a.Unitize()) return Identity;
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), t = 1 - c;
            var r = Identity;
            r.M00 = t * a.X * a.X + c; r.M01 = t * a.X * a.Y - s * a.Z; r.M02 = t * a.X * a.Z + s * a.Y;
            r.M10 = t * a.X * a.Y + s * a.Z; r.M11 = t * a.Y * a.Y + c; r.M12 = t * a.Y * a.Z - s * a.X;
            r.M20 = t * a.X * a.Z - s * a.Y; r.M21 = t * a.Y * a.Z + s * a.X; r.M22 = t * a.Z * a.Z + c;
            return Translation((Vector3d)rotationCenter) * r * Translation(-(Vector3d)rotationCenter);
        }

        public static Transform Rotation(double angleRadians, Point3d rotationCenter) => Rotation(angleRadians, Vector3d.ZAxis, rotationCenter);

        /// <summary>Rotation that turns the start direction into the end direction about the center.</summary>
        public static Transform Rotation(Vector3d startDirection, Vector3d endDirection, Point3d rotationCenter)
        {
            if (!startDirection.Unitize() || !endDirection.Unitize()) return Identity;
            var axis = Vector3d.CrossProduct(startDirection, endDirection);
            double angle = Vector3d.VectorAngle(startDirection, endDirection);
            if (axis.IsTiny(1e-12))
            {
                if (startDirection * endDirection > 0) return Identity;
                axis.PerpendicularTo(startDirection);
            }
            return Rotation(angle, axis, rotationCenter);
        }

        public static Transform PlaneToPlane(Plane plane0, Plane plane1) => FrameToWorld(plane1) * Inverse(FrameToWorld(plane0));

        /// <summary>Orthogonal projection onto the plane.</summary>
        public static Transform PlanarProjection(Plane plane)
        {
            var n = plane.ZAxis; n.Unitize();
            var t = Identity;
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    t[r, c] = (r == c ? 1.0 : 0.0) - n[r] * n[c];
            double d = n * (Vector3d)plane.Origin;
            for (int r = 0; r < 3; r++) t[r, 3] = d * n[r];
            return t;
        }

        private static Transform FrameToWorld(Plane p)
        {
            var t = Identity;
            t.M00 = p.XAxis.X; t.M10 = p.XAxis.Y; t.M20 = p.XAxis.Z;
            t.M01 = p.YAxis.X; t.M11 = p.YAxis.Y; t.M21 = p.YAxis.Z;
            t.M02 = p.ZAxis.X; t.M12 = p.ZAxis.Y; t.M22 = p.ZAxis.Z;
            t.M03 = p.Origin.X; t.M13 = p.Origin.Y; t.M23 = p.Origin.Z;
            return t;
        }

        private static Transform Inverse(Transform t) => t.TryGetInverse(out var inv) ? inv : Unset;

        /// <summary>Gauss-Jordan inverse with partial pivoting.</summary>
        public bool TryGetInverse(out Transform inverseTransform)
        {
            var a = new double[4, 8];
            for (int r = 0; r < 4; r++) { for (int c = 0; c < 4; c++) a[r, c] = this[r, c]; a[r, 4 + r] = 1; }
            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < 4; r++) if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
                if (!(Math.Abs(a[pivot, col]) > 1e-300)) { inverseTransform = ZeroTransformation; return false; }
                if (pivot != col) for (int c = 0; c < 8; c++) (a[col, c], a[pivot, c]) = (a[pivot, c], a[col, c]);
                double p = a[col, col];
                for (int c = 0; c < 8; c++) a[col, c] /= p;
                for (int r = 0; r < 4; r++)
                {
                    if (r == col || a[r, col] == 0) continue;
                    double f = a[r, col];
                    for (int c = 0; c < 8; c++) a[r, c] -= f * a[col, c];
                }
            }
            inverseTransform = new Transform();
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) inverseTransform[r, c] = a[r, 4 + c];
            return true;
        }

        public Transform Transpose()
        {
            var t = new Transform();
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) t[r, c] = this[c, r];
            return t;
        }

        public double[] ToDoubleArray(bool rowDominant)
        {
            var a = new double[16];
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) a[rowDominant ? r * 4 + c : c * 4 + r] = this[r, c];
            return a;
        }
        public float[] ToFloatArray(bool rowDominant) => Array.ConvertAll(ToDoubleArray(rowDominant), d => (float)d);

        public static Transform operator *(Transform a, Transform b)
        {
            var t = new Transform();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    t[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
            return t;
        }
        public static Point3d operator *(Transform m, Point3d p)
        {
            double w = m.M30 * p.X + m.M31 * p.Y + m.M32 * p.Z + m.M33;
            if (w == 0) w = 1;
            return new Point3d(
                (m.M00 * p.X + m.M01 * p.Y + m.M02 * p.Z + m.M03) / w,
                (m.M10 * p.X + m.M11 * p.Y + m.M12 * p.Z + m.M13) / w,
                (m.M20 * p.X + m.M21 * p.Y + m.M22 * p.Z + m.M23) / w);
        }
        public static Vector3d operator *(Transform m, Vector3d v) => new Vector3d(
            m.M00 * v.X + m.M01 * v.Y + m.M02 * v.Z,
            m.M10 * v.X + m.M11 * v.Y + m.M12 * v.Z,
            m.M20 * v.X + m.M21 * v.Y + m.M22 * v.Z);
        public static bool operator ==(Transform a, Transform b)
        {
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) if (a[r, c] != b[r, c]) return false;
            return true;
        }
        public static bool operator !=(Transform a, Transform b) => !(a == b);
        public bool Equals(Transform o) => this == o;
        public override bool Equals(object obj) => obj is Transform t && this == t;
        public override int GetHashCode() => HashCode.Combine(M00, M11, M22, M03, M13, M23);
        public override string ToString() => string.Join(",", ToDoubleArray(true));
    }
}
