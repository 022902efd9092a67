// Stand-in for the Revit API (Autodesk.Revit.DB geometry): value math for points, boxes, transforms and curves; the rest holds what is put in it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static XYZ Zero => new XYZ();
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double s) => new XYZ(a.X * s, a.Y * s, a.Z * s);
        public static XYZ operator *(double s, XYZ a) => a * s;
        public static XYZ operator /(XYZ a, double s) => new XYZ(a.X / s, a.Y / s, a.Z / s);
        public double DotProduct(XYZ b) => X * b.X + Y * b.Y + Z * b.Z;
        public XYZ CrossProduct(XYZ b) => new XYZ(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
        public double GetLength() => Math.Sqrt(DotProduct(this));
        public XYZ Normalize() { var l = GetLength(); return l == 0 ? new XYZ() : this / l; }
        public bool IsAlmostEqualTo(XYZ b) => IsAlmostEqualTo(b, 1e-9);
        public bool IsAlmostEqualTo(XYZ b, double tolerance) => b != null && (this - b).GetLength() <= tolerance;
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000}, {2:0.000000000})", X, Y, Z);
    }

    public class UV
    {
        public double U { get; }
        public double V { get; }
        public UV() { }
        public UV(double u, double v) { U = u; V = v; }
        public double this[int i] => i == 0 ? U : i == 1 ? V : throw new ArgumentOutOfRangeException(nameof(i));
        public static UV operator +(UV a, UV b) => new UV(a.U + b.U, a.V + b.V);
        public static UV operator -(UV a, UV b) => new UV(a.U - b.U, a.V - b.V);
        public static UV operator *(UV a, double s) => new UV(a.U * s, a.V * s);
        public static UV operator *(double s, UV a) => a * s;
        public static UV operator /(UV a, double s) => new UV(a.U / s, a.V / s);
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000})", U, V);
    }

    public class BoundingBoxUV
    {
        public UV Min { get; set; } = new UV();
        public UV Max { get; set; } = new UV();
        public BoundingBoxUV() { }
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = new XYZ();
        public XYZ Max { get; set; } = new XYZ();
        public Transform Transform { get; set; } = Transform.Identity;
    }

    public class Outline
    {
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
    }

    public class Transform
    {
        public XYZ Origin { get; set; } = new XYZ();
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
        public static Transform Identity => new Transform();
        public static Transform CreateTranslation(XYZ v) => new Transform { Origin = v };
        public double Scale => BasisX.GetLength();
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public Transform ScaleBasis(double s) => new Transform { Origin = Origin, BasisX = BasisX * s, BasisY = BasisY * s, BasisZ = BasisZ * s };
        public Transform Multiply(Transform right) => new Transform { Origin = OfPoint(right.Origin), BasisX = OfVector(right.BasisX), BasisY = OfVector(right.BasisY), BasisZ = OfVector(right.BasisZ) };
        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);
    }

    public class Plane
    {
        public XYZ Origin { get; private set; }
        public XYZ Normal { get; private set; }
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin) => new Plane { Normal = normal.Normalize(), Origin = origin };
    }

    public abstract class GeometryObject
    {
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;
        public Autodesk.Revit.Visibility Visibility { get; set; }
    }

    public abstract class Curve : GeometryObject
    {
        /// <summary>
        /// Always true here, so every curve counts as bound, while in Revit an unbound curve, such
        /// as one made by Line.CreateUnbound, gives false.
        /// </summary>
        public bool IsBound => true;
        public abstract XYZ GetEndPoint(int index);
        public abstract IList<XYZ> Tessellate();
    }

    public class Line : Curve
    {
        XYZ p0, p1;
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2) => new Line { p0 = endpoint1, p1 = endpoint2 };
        public XYZ Origin => p0;
        public XYZ Direction => (p1 - p0).Normalize();
        public override XYZ GetEndPoint(int index) => index == 0 ? p0 : index == 1 ? p1 : throw new ArgumentOutOfRangeException(nameof(index));
        public override IList<XYZ> Tessellate() => new List<XYZ> { p0, p1 };
    }

    public class Arc : Curve
    {
        double start, end;
        XYZ xAxis, yAxis;
        public XYZ Center { get; private set; }
        public double Radius { get; private set; }
        public XYZ Normal => xAxis.CrossProduct(yAxis).Normalize();
        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
            => new Arc { Center = center, Radius = radius, start = startAngle, end = endAngle, xAxis = xAxis.Normalize(), yAxis = yAxis.Normalize() };
        XYZ At(double a) => Center + xAxis * (Radius * Math.Cos(a)) + yAxis * (Radius * Math.Sin(a));
        public override XYZ GetEndPoint(int index) => index == 0 ? At(start) : index == 1 ? At(end) : throw new ArgumentOutOfRangeException(nameof(index));
        public override IList<XYZ> Tessellate()
        {
            int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(end - start) / (Math.PI / 36)));
            return Enumerable.Range(0, n + 1).Select(i => At(start + (end - start) * i / n)).ToList();
        }
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        public List<GeometryObject> Objects { get; } = new List<GeometryObject>();
        public Material MaterialElement { get; set; }
        public BoundingBoxXYZ BoundingBox { get; set; } = new BoundingBoxXYZ();
        /// <summary>
        /// Gives back whatever box was stored on the object, while Revit computes the bounding box
        /// from the geometry itself.
        /// </summary>
        public BoundingBoxXYZ GetBoundingBox() => BoundingBox;
        public IEnumerator<GeometryObject> GetEnumerator() => Objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // Stand-in only: a box solid from two corners (x,y,z of each), as a model file gives it: six planar faces of two
        // triangles each, counter-clockwise seen from outside.
        public static GeometryElement Box(params double[] n)
        {
            var c = Enumerable.Range(0, 8).Select(i => new XYZ(n[(i & 1) == 0 ? 0 : 3], n[(i & 2) == 0 ? 1 : 4], n[(i & 4) == 0 ? 2 : 5])).ToArray();
            var solid = new Solid();
            foreach (var q in new[] { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } })
            {
                var mesh = new Mesh();
                foreach (int i in q)
                    mesh.Vertices.Add(c[i]);
                mesh.Triangles.Add(new[] { 0, 1, 2 });
                mesh.Triangles.Add(new[] { 0, 2, 3 });
                solid.Faces.Insert(new PlanarFace { Mesh = mesh, Origin = c[q[0]] });
            }
            var geometry = new GeometryElement { BoundingBox = new BoundingBoxXYZ { Min = c[0], Max = c[7] } };
            geometry.Objects.Add(solid);
            return geometry;
        }
    }

    public class GeometryInstance : GeometryObject
    {
        public GeometryElement SymbolGeometry { get; set; }
        /// <summary>
        /// The transform is ignored and the symbol geometry object itself is returned, unlike
        /// Revit, which returns the geometry placed in the given coordinate system.
        /// </summary>
        public GeometryElement GetInstanceGeometry(Transform coordinateSystem) => SymbolGeometry;
    }

    public class Solid : GeometryObject
    {
        public FaceArray Faces { get; } = new FaceArray();
    }

    public class Face : GeometryObject
    {
        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;
        public bool IsTwoSided { get; set; }
        public Mesh Mesh { get; set; }
        public BoundingBoxUV BoundingBox { get; set; } = new BoundingBoxUV();
        /// <summary>
        /// Both overloads return the mesh stored on the face, or null if none was set, while Revit
        /// computes a triangulation of the face, finer or coarser by the level of detail in the
        /// second overload.
        /// </summary>
        public Mesh Triangulate() => Mesh;
        public Mesh Triangulate(double levelOfDetail) => Mesh;
        public BoundingBoxUV GetBoundingBox() => BoundingBox;
    }

    public class PlanarFace : Face
    {
        public XYZ Origin { get; set; }
    }

    public class CylindricalFace : Face
    {
        public XYZ Origin { get; set; }
        public XYZ Axis { get; set; }
        public XYZ[] Radius { get; } = new XYZ[2];
        public XYZ get_Radius(int index) => Radius[index];
    }

    public class Mesh : GeometryObject
    {
        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;
        public IList<XYZ> Vertices { get; } = new List<XYZ>();
        public List<int[]> Triangles { get; } = new List<int[]>();
        public int NumTriangles => Triangles.Count;
        public MeshTriangle get_Triangle(int index) => new MeshTriangle(this, Triangles[index]);
    }

    public class MeshTriangle
    {
        readonly Mesh mesh; readonly int[] idx;
        internal MeshTriangle(Mesh mesh, int[] idx) { this.mesh = mesh; this.idx = idx; }
        public uint get_Index(int i) => (uint)idx[i];
        public XYZ get_Vertex(int i) => mesh.Vertices[idx[i]];
    }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public View View { get; set; }
    }

    public class BoundarySegment
    {
        public Curve Curve { get; set; }
        public Curve GetCurve() => Curve;
    }

    public class SpatialElementBoundaryOptions
    {
        public bool StoreFreeBoundaryFaces { get; set; }
    }

    public class SpatialElementGeometryCalculator
    {
        public SpatialElementGeometryCalculator(Document document) { }
        /// <summary>
        /// Revit computes the room or space volume from its boundaries, but this stub only takes
        /// the first solid of the element's own geometry, and the result holds null when there is
        /// no such solid.
        /// </summary>
        public SpatialElementGeometryResults CalculateSpatialElementGeometry(SpatialElement spatialElement)
            => new SpatialElementGeometryResults { solid = spatialElement.get_Geometry(new Options())?.OfType<Solid>().FirstOrDefault() };
    }

    public class SpatialElementGeometryResults
    {
        internal Solid solid;
        public Solid GetGeometry() => solid;
    }

    public class ElementTransformUtils
    {
        /// <summary>
        /// The body is empty, so nothing is mirrored or created, whereas Revit mirrors the element
        /// about the plane.
        /// </summary>
        public static void MirrorElement(Document document, ElementId elementToMirror, Plane plane) { }
    }
}
