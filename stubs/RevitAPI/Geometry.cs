// Stand-in of Revit's API (points, curves, planes, solids and transforms), in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator *(XYZ a, double k) => new XYZ(a.X * k, a.Y * k, a.Z * k);
        public static XYZ operator /(XYZ a, double k) => new XYZ(a.X / k, a.Y / k, a.Z / k);
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double GetLength() => Math.Sqrt(DotProduct(this));
        public XYZ Normalize() => this / GetLength();
        public double DistanceTo(XYZ o) => (this - o).GetLength();
        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", X, Y, Z);
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }

    public class Transform
    {
        public XYZ Origin { get; internal set; }
        public XYZ BasisX { get; internal set; }
        public XYZ BasisZ { get; internal set; }
    }

    public class Plane
    {
        Plane(XYZ origin, XYZ normal, XYZ x) { Origin = origin; Normal = normal.Normalize(); XVec = x.Normalize(); YVec = Normal.CrossProduct(XVec); }
        public XYZ Origin { get; }
        internal XYZ Normal { get; }
        internal XYZ XVec { get; }
        internal XYZ YVec { get; }
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            var n = normal.Normalize();
            return new Plane(origin, n, Geo.Square(XYZ.BasisX, n) ?? Geo.Square(XYZ.BasisY, n));
        }
        /// <summary>
        /// Revit's CreateByOriginAndBasis throws unless both vectors are unit length and square to
        /// each other; this stub normalizes them and checks neither.
        /// </summary>
        public static Plane CreateByOriginAndBasis(XYZ origin, XYZ x, XYZ y) => new Plane(origin, x.CrossProduct(y), x);
    }

    public abstract class GeometryObject { }

    public abstract class Curve : GeometryObject
    {
        internal abstract IEnumerable<XYZ> Points();
    }

    public class Line : Curve
    {
        internal const double ShortCurveTolerance = 0.00256;
        internal XYZ A, B;
        public static Line CreateBound(XYZ a, XYZ b)
        {
            // Revit's Line.CreateBound also rejects a line this short, but throws an
            // ArgumentsInconsistentException; this stub throws a plain ArgumentException.
            if (a.DistanceTo(b) < ShortCurveTolerance) throw new ArgumentException("Curve length is too small for Revit's tolerance.");
            return new Line { A = a, B = b };
        }
        internal XYZ Direction => (B - A).Normalize();
        internal override IEnumerable<XYZ> Points() => new[] { A, B };
    }

    public class Arc : Curve
    {
        XYZ center, x, y;
        double radius, start, end;
        public static Arc Create(XYZ center, double radius, double start, double end, XYZ xAxis, XYZ yAxis)
        {
            if (radius <= 0 || end <= start) throw new ArgumentException("The arc has no length.");
            return new Arc { center = center, radius = radius, start = start, end = end, x = xAxis.Normalize(), y = yAxis.Normalize() };
        }
        public static Arc Create(Plane plane, double radius, double start, double end) =>
            Create(plane.Origin, radius, start, end, plane.XVec, plane.YVec);
        internal override IEnumerable<XYZ> Points() => Enumerable.Range(0, 9).Select(i =>
        {
            double t = start + (end - start) * i / 8;
            return center + x * (radius * Math.Cos(t)) + y * (radius * Math.Sin(t));
        });
    }

    public class CurveArray : IEnumerable<Curve>
    {
        readonly List<Curve> curves = new List<Curve>();
        public void Append(Curve c) { curves.Add(c); }
        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CurveArrArray : IEnumerable<CurveArray>
    {
        readonly List<CurveArray> arrays = new List<CurveArray>();
        public void Append(CurveArray a) { arrays.Add(a); }
        public IEnumerator<CurveArray> GetEnumerator() => arrays.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        readonly List<Curve> curves = new List<Curve>();
        public void Append(Curve c) { curves.Add(c); }
        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Reference { }

    public class Face : GeometryObject { public Reference Reference { get; } = new Reference(); }

    public class PlanarFace : Face
    {
        internal PlanarFace(XYZ normal) { FaceNormal = normal; }
        public XYZ FaceNormal { get; }
    }

    public class Solid : GeometryObject
    {
        internal List<XYZ> Points;
        public List<Face> Faces { get; private set; }
        // A prism: the profile's points swept along the direction, with its two end faces.
        internal static Solid Extrude(IEnumerable<Curve> profile, XYZ direction, double distance)
        {
            var pts = profile.SelectMany(c => c.Points()).ToList();
            if (pts.Count == 0 || distance <= 0) throw new ArgumentException("The extrusion has no profile or no length.");
            var n = direction.Normalize();
            // A Revit extrusion solid has a face for each side of the profile as well as the two
            // ends; this stub keeps only the two end faces, whatever the profile.
            return new Solid
            {
                Points = pts.Concat(pts.Select(p => p + n * distance)).ToList(),
                Faces = new List<Face> { new PlanarFace(n * -1), new PlanarFace(n) },
            };
        }
    }

    public class GeometryElement : IEnumerable<GeometryObject>
    {
        readonly List<GeometryObject> objects;
        internal GeometryElement(IEnumerable<GeometryObject> objects) { this.objects = objects.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public View View { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
    }

    public static class GeometryCreationUtilities
    {
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> loops, XYZ direction, double distance) =>
            Solid.Extrude(loops.SelectMany(l => l), direction, distance);
    }

    static class Geo
    {
        // The part of v square to the unit axis, normalized; null when v runs along the axis.
        internal static XYZ Square(XYZ v, XYZ axis)
        {
            var p = v - axis * v.DotProduct(axis);
            return p.GetLength() < 1e-6 ? null : p.Normalize();
        }
        // v (square to the unit axis) turned right-handedly about it by the angle.
        internal static XYZ Turn(XYZ v, XYZ axis, double angle) =>
            v * Math.Cos(angle) + axis.CrossProduct(v) * Math.Sin(angle);
    }
}
