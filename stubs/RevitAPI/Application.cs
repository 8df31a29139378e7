// Stand-in of Revit's API (the application: new, IFC and family documents), in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.IFC;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB.IFC
{
    public enum IFCImportIntent { Parametric }
    public enum IFCImportAction { Open }

    public class IFCImportOptions
    {
        public IFCImportIntent Intent { get; set; }
        public IFCImportAction Action { get; set; }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        public string VersionNumber => "2024";
    }

    public class Application
    {
        // Steel schedule 40: nominal size and outer diameter, in inches.
        static readonly double[,] Schedule40 =
        {
            { 0.5, 0.84 }, { 0.75, 1.05 }, { 1, 1.315 }, { 1.25, 1.66 }, { 1.5, 1.9 }, { 2, 2.375 }, { 2.5, 2.875 },
            { 3, 3.5 }, { 4, 4.5 }, { 5, 5.563 }, { 6, 6.625 }, { 8, 8.625 }, { 10, 10.75 }, { 12, 12.75 },
        };

        public string VersionNumber => "2024";
        public string DefaultProjectTemplate => "";
        public string FamilyTemplatePath =>
            Path.Combine(Path.GetDirectoryName(typeof(Application).Assembly.Location), "Family Templates");

        public Document NewProjectDocument(string templateFileName) => Project();
        public Document NewProjectDocument(UnitSystem unitSystem) => Project();

        static Document Project()
        {
            var d = new Document(false);
            d.Add(new Level("Level 1", 0));
            d.Add(new Level("Level 2", 10));
            d.Add(new PipingSystemType { Name = "Domestic Cold Water" });
            var sizes = Enumerable.Range(0, Schedule40.GetLength(0)).Select(i => new MEPSize(Schedule40[i, 0] / 12, Schedule40[i, 1] / 12));
            var segment = d.Add(new PipeSegment(sizes) { Name = "Carbon Steel - Schedule 40" });
            d.Add(new PipeType(new RoutingPreferenceManager(new RoutingPreferenceRule(segment.Id))) { Name = "Standard" });
            var floor = d.Add(new FloorType(CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 1, ElementId.InvalidElementId)) { Name = "Generic 12\"" });
            d.Defaults[ElementTypeGroup.FloorType] = floor.Id;
            var baluster = d.Add(new FamilySymbol { Name = "Baluster - Round" });
            var handrail = d.Add(new ElementType { Name = "Handrail - Rectangular" });
            var railing = d.Add(RailingType.Make(baluster.Id, handrail.Id, 3.5));
            railing.Name = "Guardrail - Pipe";
            d.Defaults[ElementTypeGroup.RailingType] = railing.Id;
            d.Add(new ViewFamilyType(ViewFamily.ThreeDimensional) { Name = "3D View" });
            d.Add(new Element(BuiltInCategory.OST_VolumeOfInterest) { Name = "Scope Box 1" });
            return d;
        }

        // One direct shape per product entity of the IFC file: a STEP instance whose first attribute is its
        // GUID and whose sixth and seventh are references (its placement and its shape).
        public Document OpenIFCDocument(string fileName, IFCImportOptions options)
        {
            var d = Project();
            foreach (Match m in Regex.Matches(File.ReadAllText(fileName), @"#\d+\s*=\s*(IFC\w+)\s*\((.*?)\)\s*;", RegexOptions.Singleline))
            {
                var args = Arguments(m.Groups[2].Value);
                if (args.Count < 7 || !args[0].StartsWith("'") || !args[5].StartsWith("#") || !args[6].StartsWith("#")) continue;
                d.Add(DirectShape.Ifc(CategoryOf(m.Groups[1].Value), args[0].Trim('\''), args[2].Trim('\'')));
            }
            d.PathName = Path.GetFullPath(fileName);
            return d;
        }

        static BuiltInCategory CategoryOf(string entity)
        {
            foreach (var (prefix, category) in new[]
            {
                ("IFCPIPESEGMENT", BuiltInCategory.OST_PipeCurves), ("IFCFLOWSEGMENT", BuiltInCategory.OST_PipeCurves),
                ("IFCPIPEFITTING", BuiltInCategory.OST_PipeFitting), ("IFCFLOWFITTING", BuiltInCategory.OST_PipeFitting),
                ("IFCBEAM", BuiltInCategory.OST_StructuralFraming), ("IFCMEMBER", BuiltInCategory.OST_StructuralFraming),
                ("IFCCOLUMN", BuiltInCategory.OST_StructuralColumns), ("IFCPLATE", BuiltInCategory.OST_Floors),
                ("IFCSLAB", BuiltInCategory.OST_Floors), ("IFCRAILING", BuiltInCategory.OST_StairsRailing),
            })
                if (entity.StartsWith(prefix)) return category;
            return BuiltInCategory.OST_GenericModel;
        }

        // The top-level attributes of a STEP instance, split at commas outside quotes and brackets.
        static List<string> Arguments(string text)
        {
            var args = new List<string>();
            int depth = 0, start = 0;
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\'') quoted = !quoted;
                else if (quoted) continue;
                else if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (c == ',' && depth == 0) { args.Add(text.Substring(start, i - start).Trim()); start = i + 1; }
            }
            args.Add(text.Substring(start).Trim());
            return args;
        }

        public Document NewFamilyDocument(string templateFileName)
        {
            if (!File.Exists(templateFileName)) throw new FileNotFoundException("The family template was not found.", templateFileName);
            var d = new Document(true);
            bool column = Path.GetFileName(templateFileName).Contains("Column");
            d.FamilyCategory = column ? BuiltInCategory.OST_StructuralColumns : BuiltInCategory.OST_StructuralFraming;
            if (column)
            {
                d.Add(new Level("Lower Ref. Level", 0));
                d.Add(new Level("Upper Ref. Level", 10));
            }
            else
            {
                d.Add(new ReferencePlane("Member Left", Plane.CreateByNormalAndOrigin(XYZ.BasisX, XYZ.Zero)));
                d.Add(new ReferencePlane("Member Right", Plane.CreateByNormalAndOrigin(XYZ.BasisX, new XYZ(10, 0, 0))));
            }
            var sample = new CurveLoop();
            sample.Append(Line.CreateBound(XYZ.Zero, XYZ.BasisY));
            d.Add(new Extrusion { Solid = Solid.Extrude(sample, XYZ.BasisX, 1) });
            d.Add(new View("Ref. Level", ViewType.FloorPlan, XYZ.BasisZ, XYZ.BasisX, XYZ.BasisY));
            d.Add(new View("Front", ViewType.Elevation, new XYZ(0, -1, 0), XYZ.BasisX, XYZ.BasisZ));
            return d;
        }
    }
}
