// Stand-in for Revit's API: fabrication parts and configuration, connectors, and geometry read
// from the model file (boxes as solids whose faces triangulate at the asked level of detail,
// triangle meshes, nested instances).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Fabrication;

namespace Autodesk.Revit.DB
{
    public class FabricationPart : Element
    {
        FabData F { get { return D.Fab ?? (D.Fab = new FabData()); } }

        public string SpoolName
        {
            get { return F.Spool ?? ""; }
            set { Doc.Modify(this); F.Spool = value; }
        }
        public string ItemNumber { get { return F.Item ?? ""; } }
        public string ServiceName { get { return F.Service ?? ""; } }
        public string ServiceAbbreviation { get { return F.ServiceAbbreviation ?? ""; } }
        public string Size { get { return F.Size ?? ""; } }
        public string OverallSize { get { return F.OverallSize ?? ""; } }
        public string ProductName { get { return F.Product ?? ""; } }
        public string ProductLongDescription { get { return F.LongDescription ?? ""; } }
        public string Alias { get { return F.Alias ?? ""; } }
        public string Notes { get { return F.Notes ?? ""; } }
        public int Material { get { return F.Material; } }
        public bool IsBoughtOut { get { return F.BoughtOut; } }
        public int ItemCustomId { get { return F.CustomId; } }
        public double CenterlineLength { get { return F.Length; } }
        public double Weight { get { return F.Weight; } }
        public XYZ Origin { get { return XYZ.Of(F.Origin); } }
        public ElementId AssemblyInstanceId { get { return new ElementId(F.Assembly); } }
        public bool IsAStraight() { return F.Straight; }
        public bool IsAHanger() { return F.Hanger; }
        public bool IsATap() { return F.Tap; }
        public ConnectorManager ConnectorManager { get { return new ConnectorManager(this); } }

        public FabricationRodInfo GetRodInfo()
        {
            if (!F.Hanger) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Only hangers have rods");
            return new FabricationRodInfo(F.Rods ?? new List<double>());
        }
    }

    public class FabricationService
    {
        internal FabricationService(string name) { Name = name; }
        public string Name { get; }
    }

    public class FabricationConfiguration
    {
        readonly FabConfigData _c;
        FabricationConfiguration(FabConfigData c) { _c = c; }

        public static FabricationConfiguration GetFabricationConfiguration(Document doc)
        {
            return doc.F.Fabrication == null ? null : new FabricationConfiguration(doc.F.Fabrication);
        }

        static string Named(Dictionary<string, string> names, int id)
        {
            string s;
            if (!names.TryGetValue(id.ToString(), out s)) throw new Autodesk.Revit.Exceptions.ArgumentException("No entry " + id + " in the fabrication configuration");
            return s;
        }

        public string GetMaterialName(int id) { return Named(_c.Materials, id); }
        public string GetFabricationConnectorName(int id) { return Named(_c.Connectors, id); }
        public IList<FabricationService> GetAllLoadedServices() { return _c.Services.Select(s => new FabricationService(s)).ToList(); }
    }

    public class ConnectorManager
    {
        readonly Element _owner;
        internal ConnectorManager(Element owner) { _owner = owner; }
        public ConnectorSet Connectors
        {
            get { return new ConnectorSet((_owner.D.Connectors ?? new List<ConnectorData>()).Select(c => new Connector(_owner, c))); }
        }
    }

    public class ConnectorSet : IEnumerable
    {
        readonly List<Connector> _items;
        internal ConnectorSet(IEnumerable<Connector> items) { _items = items.ToList(); }
        public IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
    }

    public class Connector
    {
        readonly Element _owner;
        readonly ConnectorData _c;
        internal Connector(Element owner, ConnectorData c) { _owner = owner; _c = c; }

        public XYZ Origin { get { return XYZ.Of(_c.Origin); } }
        /// <summary>
        /// Only BasisZ is filled in here. In Revit, the transform also has the connector's origin
        /// and its X and Y axes.
        /// </summary>
        public Transform CoordinateSystem { get { return new Transform { BasisZ = XYZ.Of(_c.Direction) ?? XYZ.BasisZ }; } }
        public ConnectorProfileType Shape { get { ConnectorProfileType s; return Enum.TryParse(_c.Shape, out s) ? s : ConnectorProfileType.Invalid; } }
        public double Radius
        {
            get
            {
                if (Shape != ConnectorProfileType.Round) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Only a round connector has a radius");
                return _c.Radius;
            }
        }
        public bool IsConnected { get { return _c.Connected; } }
        public MEPSystem MEPSystem { get { return _c.System == null ? null : new MEPSystem(_c.System); } }

        public FabricationConnectorInfo GetFabricationConnectorInfo()
        {
            return _owner is FabricationPart ? new FabricationConnectorInfo(_c.Body) : null;
        }
    }

    public class MEPSystem
    {
        internal MEPSystem(string name) { Name = name; }
        public string Name { get; }
    }

    // ---- geometry

    public class Options
    {
        public ViewDetailLevel DetailLevel { get; set; }
        public bool ComputeReferences { get; set; }
    }

    public abstract class GeometryObject { }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        readonly List<GeometryObject> _items = new List<GeometryObject>();
        internal GeometryElement(GeometryData g)
        {
            foreach (var b in g.Boxes ?? new List<double[][]>()) _items.Add(new Solid(XYZ.Of(b[0]), XYZ.Of(b[1])));
            if (g.Triangles != null && g.Triangles.Count > 0) _items.Add(new Mesh(g.Triangles.Select(t => t.Select(XYZ.Of).ToArray()).ToList()));
            if (g.Instance != null) _items.Add(new GeometryInstance(g.Instance));
        }
        public IEnumerator<GeometryObject> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class GeometryInstance : GeometryObject
    {
        readonly GeometryData _g;
        internal GeometryInstance(GeometryData g) { _g = g; }
        public GeometryElement GetInstanceGeometry() { return new GeometryElement(_g); }
    }

    public class Solid : GeometryObject
    {
        readonly XYZ _min, _max;
        internal Solid(XYZ min, XYZ max) { _min = min; _max = max; }
        public double Volume { get { return (_max.X - _min.X) * (_max.Y - _min.Y) * (_max.Z - _min.Z); } }

        public FaceArray Faces
        {
            get
            {
                var faces = new List<Face>();
                double[] lo = _min.ToArray(), hi = _max.ToArray();
                // Each face of the box: the axis it faces along and which end.
                for (int axis = 0; axis < 3; axis++)
                    foreach (var at in new[] { lo[axis], hi[axis] })
                        faces.Add(new Face(axis, at, lo, hi));
                return new FaceArray(faces);
            }
        }
    }

    public class FaceArray : IEnumerable
    {
        readonly List<Face> _faces;
        internal FaceArray(List<Face> faces) { _faces = faces; }
        public int Size { get { return _faces.Count; } }
        public IEnumerator GetEnumerator() { return _faces.GetEnumerator(); }
    }

    public class Face
    {
        readonly int _axis;
        readonly double _at;
        readonly double[] _lo, _hi;
        internal Face(int axis, double at, double[] lo, double[] hi) { _axis = axis; _at = at; _lo = lo; _hi = hi; }

        // A finer level of detail (0 to 1) cuts the face into more triangles.
        public Mesh Triangulate(double levelOfDetail)
        {
            int n = 1 + (int)Math.Round(Math.Max(0, Math.Min(1, levelOfDetail)) * 10);
            int u = (_axis + 1) % 3, w = (_axis + 2) % 3;
            Func<int, int, XYZ> at = (i, j) =>
            {
                var p = new double[3];
                p[_axis] = _at;
                p[u] = _lo[u] + (_hi[u] - _lo[u]) * i / n;
                p[w] = _lo[w] + (_hi[w] - _lo[w]) * j / n;
                return XYZ.Of(p);
            };
            var tris = new List<XYZ[]>();
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                {
                    tris.Add(new[] { at(i, j), at(i + 1, j), at(i + 1, j + 1) });
                    tris.Add(new[] { at(i, j), at(i + 1, j + 1), at(i, j + 1) });
                }
            return new Mesh(tris);
        }
    }

    public class Mesh : GeometryObject
    {
        readonly List<XYZ[]> _tris;
        internal Mesh(List<XYZ[]> tris) { _tris = tris; }
        public int NumTriangles { get { return _tris.Count; } }
        public MeshTriangle get_Triangle(int i) { return new MeshTriangle(_tris[i]); }
    }

    public class MeshTriangle
    {
        readonly XYZ[] _v;
        internal MeshTriangle(XYZ[] v) { _v = v; }
        public XYZ get_Vertex(int i) { return _v[i]; }
    }

    static class Geometry
    {
        static IEnumerable<double[]> Points(GeometryData g)
        {
            if (g == null) yield break;
            foreach (var b in g.Boxes ?? new List<double[][]>()) { yield return b[0]; yield return b[1]; }
            foreach (var t in g.Triangles ?? new List<double[][]>()) foreach (var p in t) yield return p;
            foreach (var p in Points(g.Instance)) yield return p;
        }

        internal static double[][] Extent(GeometryData g)
        {
            var ps = Points(g).ToList();
            if (ps.Count == 0) return null;
            return new[] { Enumerable.Range(0, 3).Select(i => ps.Min(p => p[i])).ToArray(), Enumerable.Range(0, 3).Select(i => ps.Max(p => p[i])).ToArray() };
        }

        internal static void Shift(GeometryData g, XYZ v)
        {
            if (g == null) return;
            foreach (var p in Points(g).ToList()) { p[0] += v.X; p[1] += v.Y; p[2] += v.Z; }
        }
    }
}

namespace Autodesk.Revit.DB.Fabrication
{
    public class FabricationConnectorInfo
    {
        internal FabricationConnectorInfo(int body) { BodyConnectorId = body; }
        public int BodyConnectorId { get; }
    }

    public class FabricationRodInfo
    {
        readonly List<double> _lengths;
        internal FabricationRodInfo(List<double> lengths) { _lengths = lengths; }
        public int RodCount { get { return _lengths.Count; } }
        public double GetRodLength(int rod) { return _lengths[rod]; }
    }
}
