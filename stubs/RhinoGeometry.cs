// Stand-in for Rhino.Geometry (RhinoCommon): only the members that Gridhive calls, computed for real.
// Curves are polylines (degree 1); meshes are lists of vertices and quad faces.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public enum PointContainment { Unset, Inside, Outside, Coincident }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d a, Vector3d v) => new Point3d(a.X + v.X, a.Y + v.Y, a.Z + v.Z);
        public override string ToString() => $"{X},{Y},{Z}";
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static double Multiply(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator *(Vector3d v, double t) => new Vector3d(v.X * t, v.Y * t, v.Z * t);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        internal static Vector3d Cross(Vector3d a, Vector3d b) => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        internal double Length => Math.Sqrt(Multiply(this, this));
        internal Vector3d Unit => Length > 0 ? this * (1 / Length) : this;
        public override string ToString() => $"{X},{Y},{Z}";
    }

    public struct Interval
    {
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public double T0 { get; set; }
        public double T1 { get; set; }
    }

    public struct Plane
    {
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Origin = origin;
            XAxis = xDirection.Unit;
            YAxis = (yDirection - XAxis * Vector3d.Multiply(yDirection, XAxis)).Unit;
            ZAxis = Vector3d.Cross(XAxis, YAxis);
        }

        public static Plane WorldXY => new Plane(new Point3d(0, 0, 0), new Vector3d(1, 0, 0), new Vector3d(0, 1, 0));
        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }

        internal Point3d PointAt(double u, double v, double w = 0) => Origin + XAxis * u + YAxis * v + ZAxis * w;

        public bool Transform(Transform xform)
        {
            Origin = xform.Apply(Origin);
            XAxis = xform.Apply(XAxis);
            YAxis = xform.Apply(YAxis);
            ZAxis = xform.Apply(ZAxis);
            return true;
        }
    }

    public struct Transform
    {
        private double[,] _m;

        public static Transform Translation(double dx, double dy, double dz)
        {
            var m = Identity();
            m[0, 3] = dx; m[1, 3] = dy; m[2, 3] = dz;
            return new Transform { _m = m };
        }

        // Maps a point at (u, v, w) in plane a to the point at (u, v, w) in plane b.
        public static Transform PlaneToPlane(Plane a, Plane b)
        {
            var m = Identity();
            Vector3d[] aAxes = { a.XAxis, a.YAxis, a.ZAxis }, bAxes = { b.XAxis, b.YAxis, b.ZAxis };
            double[] aO = { a.Origin.X, a.Origin.Y, a.Origin.Z }, bO = { b.Origin.X, b.Origin.Y, b.Origin.Z };
            for (int i = 0; i < 3; i++)
            {
                m[i, 3] = bO[i];
                for (int j = 0; j < 3; j++)
                {
                    m[i, j] = 0;
                    for (int k = 0; k < 3; k++)
                        m[i, j] += Component(bAxes[k], i) * Component(aAxes[k], j);
                }
                for (int j = 0; j < 3; j++)
                    m[i, 3] -= m[i, j] * aO[j];
            }
            return new Transform { _m = m };
        }

        private static double[,] Identity() => new double[,] { { 1, 0, 0, 0 }, { 0, 1, 0, 0 }, { 0, 0, 1, 0 }, { 0, 0, 0, 1 } };
        private static double Component(Vector3d v, int i) => i == 0 ? v.X : i == 1 ? v.Y : v.Z;

        internal Point3d Apply(Point3d p) => new Point3d(
            _m[0, 0] * p.X + _m[0, 1] * p.Y + _m[0, 2] * p.Z + _m[0, 3],
            _m[1, 0] * p.X + _m[1, 1] * p.Y + _m[1, 2] * p.Z + _m[1, 3],
            _m[2, 0] * p.X + _m[2, 1] * p.Y + _m[2, 2] * p.Z + _m[2, 3]);

        internal Vector3d Apply(Vector3d v) => new Vector3d(
            _m[0, 0] * v.X + _m[0, 1] * v.Y + _m[0, 2] * v.Z,
            _m[1, 0] * v.X + _m[1, 1] * v.Y + _m[1, 2] * v.Z,
            _m[2, 0] * v.X + _m[2, 1] * v.Y + _m[2, 2] * v.Z);
    }

    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public Point3d Min { get; set; }
        public Point3d Max { get; set; }
        public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 1, 1), new Point3d(-1, -1, -1));

        internal static BoundingBox FromPoints(IEnumerable<Point3d> points)
        {
            var box = Empty;
            foreach (var p in points)
                box.Union(new BoundingBox(p, p));
            return box;
        }

        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            if (!IsValid) { this = other; return; }
            Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
            Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
        }
    }

    public struct Box
    {
        private Plane _plane;
        private readonly BoundingBox _extent;

        public Box(BoundingBox box) { _plane = Plane.WorldXY; _extent = box; }

        public bool Transform(Transform xform) => _plane.Transform(xform);

        // The bottom four corners first, then the top four.
        public Point3d[] GetCorners()
        {
            var corners = new List<Point3d>();
            foreach (var z in new[] { _extent.Min.Z, _extent.Max.Z })
            {
                corners.Add(_plane.PointAt(_extent.Min.X, _extent.Min.Y, z));
                corners.Add(_plane.PointAt(_extent.Max.X, _extent.Min.Y, z));
                corners.Add(_plane.PointAt(_extent.Max.X, _extent.Max.Y, z));
                corners.Add(_plane.PointAt(_extent.Min.X, _extent.Max.Y, z));
            }
            return corners.ToArray();
        }
    }

    public class Polyline : List<Point3d>
    {
        public Polyline(IEnumerable<Point3d> points) : base(points) { }
    }

    public struct Rectangle3d
    {
        private Plane _plane;

        public Rectangle3d(Plane plane, double width, double height)
        {
            _plane = plane;
            X = new Interval(0, width);
            Y = new Interval(0, height);
        }

        public Plane Plane => _plane;
        public Interval X { get; }
        public Interval Y { get; }
        public Point3d Center => _plane.PointAt((X.T0 + X.T1) / 2, (Y.T0 + Y.T1) / 2);

        public Point3d Corner(int index) => _plane.PointAt(index == 1 || index == 2 ? X.T1 : X.T0, index >= 2 ? Y.T1 : Y.T0);

        // The point is projected onto the rectangle's plane.
        public PointContainment Contains(Point3d pt)
        {
            const double tolerance = 1e-9;
            double u = Vector3d.Multiply(pt - _plane.Origin, _plane.XAxis), v = Vector3d.Multiply(pt - _plane.Origin, _plane.YAxis);
            if (u > X.T0 + tolerance && u < X.T1 - tolerance && v > Y.T0 + tolerance && v < Y.T1 - tolerance)
                return PointContainment.Inside;
            if (u >= X.T0 - tolerance && u <= X.T1 + tolerance && v >= Y.T0 - tolerance && v <= Y.T1 + tolerance)
                return PointContainment.Coincident;
            return PointContainment.Outside;
        }

        public Polyline ToPolyline() => new Polyline(new[] { Corner(0), Corner(1), Corner(2), Corner(3), Corner(0) });
        public NurbsCurve ToNurbsCurve() => new NurbsCurve(ToPolyline());
        public bool Transform(Transform xform) => _plane.Transform(xform);
    }

    // A polyline curve: its points in order, closed when the last point is the first.
    public class Curve
    {
        internal readonly List<Point3d> Points;

        internal Curve(IEnumerable<Point3d> points) { Points = points.ToList(); }

        public bool IsClosed => Points.Count > 2 && (Points[0] - Points[Points.Count - 1]).Length < 1e-12;

        public bool IsPlanar()
        {
            var normal = new Vector3d();
            for (int i = 1; i < Points.Count && normal.Length < 1e-12; i++)
                for (int j = i + 1; j < Points.Count && normal.Length < 1e-12; j++)
                    normal = Vector3d.Cross(Points[i] - Points[0], Points[j] - Points[0]);
            return normal.Length < 1e-12 || Points.All(p => Math.Abs(Vector3d.Multiply(p - Points[0], normal.Unit)) < 1e-9);
        }

        public Curve DuplicateCurve() => new NurbsCurve(Points);

        public bool Transform(Transform xform)
        {
            for (int i = 0; i < Points.Count; i++)
                Points[i] = xform.Apply(Points[i]);
            return true;
        }

        public BoundingBox GetBoundingBox(bool accurate) => BoundingBox.FromPoints(Points);

        // The points are projected onto the plane; on the curve within tolerance is Coincident.
        public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
        {
            if (!IsClosed) return PointContainment.Unset;
            var uv = Points.Select(p => (U: Vector3d.Multiply(p - plane.Origin, plane.XAxis), V: Vector3d.Multiply(p - plane.Origin, plane.YAxis))).ToList();
            double u = Vector3d.Multiply(testPoint - plane.Origin, plane.XAxis), v = Vector3d.Multiply(testPoint - plane.Origin, plane.YAxis);
            bool inside = false;
            for (int i = 0; i + 1 < uv.Count; i++)
            {
                var (a, b) = (uv[i], uv[i + 1]);
                double du = b.U - a.U, dv = b.V - a.V, lengthSquared = du * du + dv * dv;
                double t = lengthSquared > 0 ? Math.Max(0, Math.Min(1, ((u - a.U) * du + (v - a.V) * dv) / lengthSquared)) : 0;
                if (Math.Sqrt(Math.Pow(a.U + t * du - u, 2) + Math.Pow(a.V + t * dv - v, 2)) <= tolerance)
                    return PointContainment.Coincident;
                if ((a.V > v) != (b.V > v) && u < a.U + (v - a.V) / dv * du)
                    inside = !inside;
            }
            return inside ? PointContainment.Inside : PointContainment.Outside;
        }
    }

    public class NurbsCurve : Curve
    {
        internal NurbsCurve(IEnumerable<Point3d> points) : base(points) { }

        // Only degree 1 (polylines) is stood in for.
        public static NurbsCurve Create(bool periodic, int degree, IEnumerable<Point3d> points) =>
            degree == 1 && !periodic ? new NurbsCurve(points) : throw new NotSupportedException("Only degree 1 curves are stood in for.");
    }

    public class Mesh
    {
        public List<Point3d> Vertices { get; } = new List<Point3d>();
        public List<int[]> Faces { get; } = new List<int[]>();

        public static Mesh CreateFromPlane(Plane plane, Interval xInterval, Interval yInterval, int xCount, int yCount)
        {
            var mesh = new Mesh();
            for (int j = 0; j <= yCount; j++)
                for (int i = 0; i <= xCount; i++)
                    mesh.Vertices.Add(plane.PointAt(xInterval.T0 + (xInterval.T1 - xInterval.T0) * i / xCount, yInterval.T0 + (yInterval.T1 - yInterval.T0) * j / yCount));
            for (int j = 0; j < yCount; j++)
                for (int i = 0; i < xCount; i++)
                {
                    int a = j * (xCount + 1) + i;
                    mesh.Faces.Add(new[] { a, a + 1, a + xCount + 2, a + xCount + 1 });
                }
            return mesh;
        }

        public void Append(Mesh other)
        {
            int offset = Vertices.Count;
            Vertices.AddRange(other.Vertices);
            Faces.AddRange(other.Faces.Select(f => f.Select(i => i + offset).ToArray()));
        }

        public BoundingBox GetBoundingBox(bool accurate) => BoundingBox.FromPoints(Vertices);
    }
}

namespace Rhino.Geometry.Intersect
{
    /// <summary>
    /// RhinoCommon's CurveIntersections lists each event with its points and parameters, but this
    /// stub keeps only the count.
    /// </summary>
    public class CurveIntersections
    {
        internal CurveIntersections(int count) { Count = count; }
        public int Count { get; }
    }

    public static class Intersection
    {
        // Counts the crossings (points) and overlaps (collinear stretches) of two polylines, each event once.
        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
        {
            var events = new List<Point3d>();
            for (int i = 0; i + 1 < curveA.Points.Count; i++)
                for (int j = 0; j + 1 < curveB.Points.Count; j++)
                {
                    var found = SegmentSegment(curveA.Points[i], curveA.Points[i + 1], curveB.Points[j], curveB.Points[j + 1], tolerance, overlapTolerance);
                    if (found is Point3d p && !events.Any(e => (e - p).Length <= tolerance))
                        events.Add(p);
                }
            return new CurveIntersections(events.Count);
        }

        // The point where two segments meet, or the middle of their overlap; null when they don't meet.
        private static Point3d? SegmentSegment(Point3d p0, Point3d p1, Point3d q0, Point3d q1, double tolerance, double overlapTolerance)
        {
            Vector3d d1 = p1 - p0, d2 = q1 - q0, r = p0 - q0;
            double a = Vector3d.Multiply(d1, d1), e = Vector3d.Multiply(d2, d2);
            if (a == 0 || e == 0) return null;
            double b = Vector3d.Multiply(d1, d2), c = Vector3d.Multiply(d1, r), f = Vector3d.Multiply(d2, r);
            double denominator = a * e - b * b;
            if (denominator <= 1e-12 * a * e)
            {
                if (Vector3d.Cross(q0 - p0, d1).Length / Math.Sqrt(a) > tolerance) return null;
                double t0 = Vector3d.Multiply(q0 - p0, d1) / a, t1 = Vector3d.Multiply(q1 - p0, d1) / a;
                double lo = Math.Max(0, Math.Min(t0, t1)), hi = Math.Min(1, Math.Max(t0, t1));
                if ((hi - lo) * Math.Sqrt(a) > overlapTolerance) return p0 + d1 * ((lo + hi) / 2);
                return (lo - hi) * Math.Sqrt(a) <= tolerance ? p0 + d1 * lo : (Point3d?)null;
            }
            double s = Math.Max(0, Math.Min(1, (b * f - c * e) / denominator));
            double t = (b * s + f) / e;
            if (t < 0) { t = 0; s = Math.Max(0, Math.Min(1, -c / a)); }
            else if (t > 1) { t = 1; s = Math.Max(0, Math.Min(1, (b - c) / a)); }
            Point3d pa = p0 + d1 * s, pb = q0 + d2 * t;
            return (pa - pb).Length <= tolerance ? pa : (Point3d?)null;
        }
    }
}
