// Stand-in of Revit's API (levels, views, families, pipes, floors, railings and direct shapes), in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public enum ViewType { FloorPlan, Elevation, Section, ThreeD }
    public enum ViewFamily { ThreeDimensional }
    public enum ConnectorType { End }
    public enum RoutingPreferenceRuleGroupType { Segments }
    public enum MaterialFunctionAssignment { Structure }
    public enum ShellLayerType { Interior, Exterior }
    public enum EndCapCondition { EndCap, NoEndCap }

    public class Level : Element
    {
        readonly Reference reference = new Reference();
        internal Level(string name, double elevation) : base(BuiltInCategory.OST_Levels) { Name = name; Elevation = elevation; }
        public double Elevation { get; }
        public static Level Create(Document doc, double elevation) =>
            doc.Add(new Level("Level " + (doc.Elements.Values.OfType<Level>().Count() + 1), elevation));
        public Reference GetPlaneReference() => reference;
    }

    public class View : Element
    {
        readonly HashSet<ElementId> hidden = new HashSet<ElementId>();
        internal View(string name, ViewType type, XYZ direction, XYZ right, XYZ up)
        {
            Name = name; ViewType = type; ViewDirection = direction; RightDirection = right; UpDirection = up;
        }
        public ViewType ViewType { get; }
        public XYZ ViewDirection { get; }
        public XYZ RightDirection { get; }
        public XYZ UpDirection { get; }
        public bool IsTemplate => false;
        public bool CanCategoryBeHidden(ElementId id) => true;
        public bool GetCategoryHidden(ElementId id) => hidden.Contains(id);
        public void SetCategoryHidden(ElementId id, bool hide) { if (hide) hidden.Add(id); else hidden.Remove(id); }
    }

    public class View3D : View
    {
        static readonly double R3 = Math.Sqrt(3), R2 = Math.Sqrt(2), R6 = Math.Sqrt(6);
        internal View3D(string name) : base(name, ViewType.ThreeD, new XYZ(-1 / R3, -1 / R3, 1 / R3), new XYZ(1 / R2, -1 / R2, 0), new XYZ(1 / R6, 1 / R6, 2 / R6)) { }
        public bool IsPerspective => false;
        public static View3D CreateIsometric(Document doc, ElementId viewFamilyTypeId)
        {
            if (!(doc.GetElement(viewFamilyTypeId) is ViewFamilyType t) || t.ViewFamily != ViewFamily.ThreeDimensional)
                throw new ArgumentException("Not a 3D view family type.");
            return doc.Add(new View3D("3D View " + (doc.Elements.Values.OfType<View3D>().Count() + 1)));
        }
    }

    public class ViewFamilyType : ElementType
    {
        internal ViewFamilyType(ViewFamily family) { ViewFamily = family; }
        public ViewFamily ViewFamily { get; }
    }

    public class ReferencePlane : Element
    {
        readonly Plane plane;
        readonly Reference reference = new Reference();
        internal ReferencePlane(string name, Plane plane) { Name = name; this.plane = plane; }
        public Plane GetPlane() => plane;
        public Reference GetReference() => reference;
    }

    public class SketchPlane : Element
    {
        internal Plane Plane;
        public static SketchPlane Create(Document doc, Plane plane) => doc.Add(new SketchPlane { Plane = plane });
    }

    public class GenericForm : Element
    {
        internal Solid Solid;
        internal override IEnumerable<XYZ> Points() => Solid.Points;
        internal override IEnumerable<GeometryObject> Shape() => new[] { Solid };
    }

    public class Extrusion : GenericForm { }

    public class Dimension : Element { public bool IsLocked { get; set; } }

    public class DirectShape : Element
    {
        List<GeometryObject> shape = new List<GeometryObject>();
        DirectShape(BuiltInCategory c) : base(c, BuiltInParameter.IFC_GUID, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS) { }
        public static bool IsValidCategoryId(ElementId id, Document doc) =>
            Enum.IsDefined(typeof(BuiltInCategory), (int)id.Value) && Category.Of((BuiltInCategory)id.Value).CategoryType == CategoryType.Model;
        public static DirectShape CreateElement(Document doc, ElementId categoryId)
        {
            if (!IsValidCategoryId(categoryId, doc)) throw new ArgumentException("Not a model category.");
            return doc.Add(new DirectShape((BuiltInCategory)categoryId.Value));
        }
        internal static DirectShape Ifc(BuiltInCategory c, string guid, string name)
        {
            var ds = new DirectShape(c) { Name = name };
            ds.Params[BuiltInParameter.IFC_GUID].Value = guid;
            return ds;
        }
        public void SetShape(IList<GeometryObject> objects) { shape = objects.ToList(); }
        internal override IEnumerable<XYZ> Points() => shape.OfType<Solid>().SelectMany(s => s.Points);
        internal override IEnumerable<GeometryObject> Shape() => shape;
    }

    public class Family : Element
    {
        internal readonly List<ElementId> Symbols = new List<ElementId>();
        public ICollection<ElementId> GetFamilySymbolIds() => Symbols.ToList();
    }

    public class FamilySymbol : ElementType
    {
        public Family Family { get; internal set; }
        public bool IsActive { get; private set; }
        public void Activate() { IsActive = true; }
    }

    public class FamilyInstance : Element
    {
        internal XYZ A, B;
        internal bool Column;
        double turn;
        internal FamilyInstance(BuiltInCategory c, params BuiltInParameter[] parameters) : base(c, parameters) { }
        public Transform GetTotalTransform()
        {
            XYZ ax = (B - A).Normalize();
            if (Column)
            {
                XYZ x = Geo.Turn(Geo.Square(XYZ.BasisX, ax) ?? Geo.Square(XYZ.BasisY, ax), ax, turn);
                return new Transform { Origin = A, BasisX = x, BasisZ = ax };
            }
            XYZ up = Geo.Turn(Geo.Square(XYZ.BasisZ, ax) ?? Geo.Square(XYZ.BasisX, ax), ax,
                get_Parameter(BuiltInParameter.INSTANCE_ROTATION_PARAM).AsDouble());
            return new Transform { Origin = A, BasisX = ax, BasisZ = up };
        }
        internal void TurnBy(double angle)
        {
            if (Column) turn += angle;
            else { var p = get_Parameter(BuiltInParameter.INSTANCE_ROTATION_PARAM); p.Set(p.AsDouble() + angle); }
        }
        internal override IEnumerable<XYZ> Points() => new[] { A, B };
    }

    public static class ElementTransformUtils
    {
        public static void RotateElement(Document doc, ElementId id, Line axis, double angle)
        {
            var fi = doc.GetElement(id) as FamilyInstance ?? throw new ArgumentException("Only family instances turn in this stand-in.");
            fi.TurnBy(axis.Direction.DotProduct(fi.B - fi.A) < 0 ? -angle : angle);
        }
    }

    public class Connector
    {
        internal Connector(XYZ origin) { Origin = origin; }
        public XYZ Origin { get; }
        public ConnectorType ConnectorType => ConnectorType.End;
        public bool IsConnected { get; internal set; }
    }

    public class ConnectorManager
    {
        internal ConnectorManager(params XYZ[] ends) { Connectors = ends.Select(e => new Connector(e)).ToList(); }
        public List<Connector> Connectors { get; }
    }

    public class MEPCurve : Element
    {
        internal MEPCurve(BuiltInCategory c, XYZ a, XYZ b, params BuiltInParameter[] parameters) : base(c, parameters)
        {
            ConnectorManager = new ConnectorManager(a, b);
        }
        public ConnectorManager ConnectorManager { get; }
        internal override IEnumerable<XYZ> Points() => ConnectorManager.Connectors.Select(c => c.Origin);
    }

    public class MEPSize
    {
        internal MEPSize(double nominal, double outer) { NominalDiameter = nominal; OuterDiameter = outer; }
        public double NominalDiameter { get; }
        public double OuterDiameter { get; }
    }

    public class RoutingPreferenceRule
    {
        internal RoutingPreferenceRule(ElementId partId) { MEPPartId = partId; }
        public ElementId MEPPartId { get; }
    }

    public class RoutingPreferenceManager
    {
        readonly List<RoutingPreferenceRule> segments;
        internal RoutingPreferenceManager(params RoutingPreferenceRule[] segmentRules) { segments = segmentRules.ToList(); }
        public int GetNumberOfRules(RoutingPreferenceRuleGroupType group) => segments.Count;
        public RoutingPreferenceRule GetRule(RoutingPreferenceRuleGroupType group, int index) => segments[index];
    }

    public class CompoundStructureLayer
    {
        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId) { Width = width; }
        internal double Width { get; }
    }

    public class CompoundStructure
    {
        List<CompoundStructureLayer> layers = new List<CompoundStructureLayer>();
        readonly int[] shells = new int[2];
        public int StructuralMaterialIndex { get; set; }
        public EndCapCondition EndCap { get; set; }
        public static CompoundStructure CreateSingleLayerCompoundStructure(MaterialFunctionAssignment function, double width, ElementId materialId)
        {
            var cs = new CompoundStructure();
            cs.layers.Add(new CompoundStructureLayer(width, function, materialId));
            return cs;
        }
        public double GetWidth() => layers.Sum(l => l.Width);
        public void SetLayers(IList<CompoundStructureLayer> list) { layers = list.ToList(); }
        public void SetNumberOfShellLayers(ShellLayerType type, int count) { shells[(int)type] = count; }
        internal CompoundStructure Copy()
        {
            var cs = new CompoundStructure { layers = layers.ToList(), StructuralMaterialIndex = StructuralMaterialIndex, EndCap = EndCap };
            shells.CopyTo(cs.shells, 0);
            return cs;
        }
    }

    public class FloorType : ElementType
    {
        CompoundStructure structure;
        internal FloorType(CompoundStructure cs) { structure = cs; }
        public bool IsFoundationSlab => false;
        public CompoundStructure GetCompoundStructure() => structure?.Copy();
        public void SetCompoundStructure(CompoundStructure cs)
        {
            if (cs.GetWidth() <= 0) throw new ArgumentException("A floor structure needs a layer of some thickness.");
            structure = cs.Copy();
        }
        public ElementType Duplicate(string name) => Copy(new FloorType(GetCompoundStructure()), name);
    }

    public class Floor : Element
    {
        List<XYZ> outline;
        Floor() : base(BuiltInCategory.OST_Floors, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, BuiltInParameter.IFC_GUID,
            BuiltInParameter.ALL_MODEL_MARK, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS) { }
        public static Floor Create(Document doc, IList<CurveLoop> loops, ElementId floorTypeId, ElementId levelId)
        {
            if (loops.Count == 0 || !(doc.GetElement(floorTypeId) is FloorType t) || !(doc.GetElement(levelId) is Level))
                throw new ArgumentException("A floor needs an outline, a floor type and a level.");
            return doc.Add(new Floor { outline = loops[0].SelectMany(c => c.Points()).ToList(), Name = t.Name, LevelId = levelId });
        }
        internal override IEnumerable<XYZ> Points() => outline;
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : MEPCurve
    {
        Pipe(XYZ a, XYZ b) : base(BuiltInCategory.OST_PipeCurves, a, b, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS) { }
        public static Pipe Create(Document doc, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ start, XYZ end)
        {
            if (!(doc.GetElement(systemTypeId) is PipingSystemType) || !(doc.GetElement(pipeTypeId) is PipeType t) || !(doc.GetElement(levelId) is Level))
                throw new ArgumentException("A pipe needs a piping system type, a pipe type and a level.");
            Line.CreateBound(start, end);
            return doc.Add(new Pipe(start, end) { Name = t.Name, LevelId = levelId });
        }
    }

    public class PipeType : ElementType
    {
        internal PipeType(RoutingPreferenceManager rpm) { RoutingPreferenceManager = rpm; }
        public RoutingPreferenceManager RoutingPreferenceManager { get; }
    }

    public class PipingSystemType : ElementType { }

    public class PipeSegment : Element
    {
        readonly List<MEPSize> sizes;
        internal PipeSegment(IEnumerable<MEPSize> sizes) { this.sizes = sizes.ToList(); }
        public ICollection<MEPSize> GetSizes() => sizes.ToList();
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class BalusterInfo
    {
        internal BalusterInfo(ElementId familyId) { BalusterFamilyId = familyId; }
        public ElementId BalusterFamilyId { get; set; }
    }

    public class BalusterPattern
    {
        internal List<BalusterInfo> Members = new List<BalusterInfo>();
        public ElementId ExcessLengthFillBalusterId { get; set; }
        public int GetBalusterCount() => Members.Count;
        public BalusterInfo GetBaluster(int index) => Members[index];
        public void RemoveBaluster(int index)
        {
            if (Members.Count == 1) throw new InvalidOperationException("A baluster pattern keeps at least one member.");
            Members.RemoveAt(index);
        }
    }

    public class PostPattern
    {
        public BalusterInfo StartPost { get; internal set; }
        public BalusterInfo EndPost { get; internal set; }
        public BalusterInfo CornerPost { get; internal set; }
    }

    public class BalusterPlacement
    {
        public BalusterPattern BalusterPattern { get; internal set; }
        public PostPattern PostPattern { get; internal set; }
        public bool UseBalusterPerTreadOnStairs { get; set; }
    }

    public class NonContinuousRailStructure
    {
        internal List<string> Rails = new List<string>();
        public int GetNonContinuousRailCount() => Rails.Count;
        public void RemoveNonContinuousRail(int index) { Rails.RemoveAt(index); }
    }

    public class RailingType : ElementType
    {
        public double TopRailHeight { get; set; }
        public BalusterPlacement BalusterPlacement { get; internal set; }
        public NonContinuousRailStructure RailStructure { get; internal set; }
        public ElementId PrimaryHandrailType { get; set; }
        public ElementId SecondaryHandrailType { get; set; }

        // A railing type with its baluster pattern, posts and two rails, all of one baluster family.
        internal static RailingType Make(ElementId baluster, ElementId handrail, double topRailHeight)
        {
            BalusterInfo Info() => new BalusterInfo(baluster);
            return new RailingType
            {
                TopRailHeight = topRailHeight,
                BalusterPlacement = new BalusterPlacement
                {
                    BalusterPattern = new BalusterPattern { Members = { Info(), Info() }, ExcessLengthFillBalusterId = baluster },
                    PostPattern = new PostPattern { StartPost = Info(), EndPost = Info(), CornerPost = Info() },
                    UseBalusterPerTreadOnStairs = true,
                },
                RailStructure = new NonContinuousRailStructure { Rails = { "Rail 1", "Rail 2" } },
                PrimaryHandrailType = handrail,
                SecondaryHandrailType = handrail,
            };
        }

        public ElementType Duplicate(string name)
        {
            BalusterInfo C(BalusterInfo i) => new BalusterInfo(i.BalusterFamilyId);
            var from = BalusterPlacement;
            return Copy(new RailingType
            {
                TopRailHeight = TopRailHeight,
                BalusterPlacement = new BalusterPlacement
                {
                    BalusterPattern = new BalusterPattern
                    {
                        Members = from.BalusterPattern.Members.Select(C).ToList(),
                        ExcessLengthFillBalusterId = from.BalusterPattern.ExcessLengthFillBalusterId,
                    },
                    PostPattern = new PostPattern { StartPost = C(from.PostPattern.StartPost), EndPost = C(from.PostPattern.EndPost), CornerPost = C(from.PostPattern.CornerPost) },
                    UseBalusterPerTreadOnStairs = from.UseBalusterPerTreadOnStairs,
                },
                RailStructure = new NonContinuousRailStructure { Rails = RailStructure.Rails.ToList() },
                PrimaryHandrailType = PrimaryHandrailType,
                SecondaryHandrailType = SecondaryHandrailType,
            }, name);
        }
    }

    public class Railing : Element
    {
        List<XYZ> path;
        Railing() : base(BuiltInCategory.OST_StairsRailing, BuiltInParameter.HANDRAILS_BASE_OFFSET_PARAM, BuiltInParameter.IFC_GUID,
            BuiltInParameter.ALL_MODEL_MARK, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS) { }
        public static Railing Create(Document doc, CurveLoop curveLoop, ElementId railingTypeId, ElementId baseLevelId)
        {
            if (!curveLoop.Any() || !(doc.GetElement(railingTypeId) is RailingType t) || !(doc.GetElement(baseLevelId) is Level))
                throw new ArgumentException("A railing needs a path, a railing type and a level.");
            return doc.Add(new Railing { path = curveLoop.SelectMany(c => c.Points()).ToList(), Name = t.Name, LevelId = baseLevelId });
        }
        internal override IEnumerable<XYZ> Points() => path;
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { Beam, Brace, Column }

    public static class StructuralFramingUtils
    {
        public static void DisallowJoinAtEnd(FamilyInstance framing, int end)
        {
            if (framing.Column || end < 0 || end > 1) throw new ArgumentException("Not an end of a framing member.");
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public class Document
    {
        readonly DB.Document doc;
        internal Document(DB.Document doc) { this.doc = doc; }

        public FamilyInstance NewElbowFitting(Connector a, Connector b)
        {
            if (a.IsConnected || b.IsConnected) throw new InvalidOperationException("A connector is already connected.");
            var elbow = doc.Add(new FamilyInstance(BuiltInCategory.OST_PipeFitting) { A = a.Origin, B = b.Origin, Name = "Elbow" });
            a.IsConnected = b.IsConnected = true;
            return elbow;
        }

        public FamilyInstance NewFamilyInstance(Line line, FamilySymbol symbol, Level level, StructuralType type)
        {
            bool column = type == StructuralType.Column;
            var common = new[] { BuiltInParameter.IFC_GUID, BuiltInParameter.ALL_MODEL_MARK, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS };
            var framing = new[] { BuiltInParameter.Z_JUSTIFICATION, BuiltInParameter.Y_JUSTIFICATION, BuiltInParameter.INSTANCE_ROTATION_PARAM };
            return doc.Add(new FamilyInstance(column ? BuiltInCategory.OST_StructuralColumns : BuiltInCategory.OST_StructuralFraming,
                column ? common : common.Concat(framing).ToArray())
            { A = line.A, B = line.B, Column = column, Name = symbol.Name, LevelId = level.Id });
        }
    }

    public class FamilyItemFactory
    {
        readonly DB.Document doc;
        internal FamilyItemFactory(DB.Document doc) { this.doc = doc; }

        public Extrusion NewExtrusion(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, double end) =>
            doc.Add(new Extrusion { Solid = Solid.Extrude(profile.SelectMany(a => a), sketchPlane.Plane.Normal, end) });

        public Dimension NewAlignment(View view, Reference a, Reference b)
        {
            if (view == null || a == null || b == null) throw new ArgumentException("An alignment needs a view and two references.");
            return doc.Add(new Dimension());
        }
    }
}
