/*
 * Checks how a scan job becomes native Revit elements, through BridgeOpenHandler.Open for a whole
 * job and through NativeStructure.Run for members, plates and railings read from a JSON file. The
 * JSON is written with single quotes and gives lengths in metres, while Revit's values are in
 * feet, so expected positions are scaled by Ft. Each Native call makes a new folder and, unless a
 * UIApplication is passed in, a new project through Fixture.Project; passing one in lets a second
 * run work on the same document. Elements are found again by their mark or their IFC GUID
 * parameter.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Xunit;

namespace ScanBridge.Tests
{
    public class NativeTests
    {
        /// <summary>
        /// Feet per metre, about 3.2808: 3 m becomes 3 * Ft, about 9.843 ft.
        /// </summary>
        const double Ft = 1 / 0.3048;

        /// An IFC file with one product line per (entity, GUID) pair.
        public static string Ifc(params string[] entityGuid) =>
            "ISO-10303-21;\nHEADER;\nFILE_NAME('plant.ifc');\nENDSEC;\nDATA;\n#1=IFCPROJECT('0project',#2,'Plant',$,$,$,$,(#3),#4);\n"
            + string.Concat(Enumerable.Range(0, entityGuid.Length / 2).Select(i =>
                $"#{10 + i}={entityGuid[2 * i]}('{entityGuid[2 * i + 1]}',#2,'{entityGuid[2 * i + 1]} name',$,$,#90,#91,$);\n"))
            + "#80=IFCRELCONTAINEDINSPATIALSTRUCTURE('0rel',#2,$,$,(#10,#11),#5);\nENDSEC;\nEND-ISO-10303-21;\n";

        /// <summary>
        /// Profile sizes are given in metres and come back as millimetres in family names: depth
        /// 0.19, width 0.2, web 0.0065 and flange 0.01 give I 190x200x6.5x10.
        /// </summary>
        const string Beam = "'role':'beam','section':'HEA200','profile':{'kind':'I','depth':0.19,'width':0.2,'web':0.0065,'flange':0.01}";
        const string Rhs = "'role':'column','profile':{'kind':'RHS','width':0.1,'depth':0.1,'wall':0.005}";

        static string Guid(Element e) => Fixture.Param(e, BuiltInParameter.IFC_GUID);

        static T ByMark<T>(Document doc, string mark) where T : Element =>
            Fixture.All<T>(doc).Single(e => Fixture.Param(e, BuiltInParameter.ALL_MODEL_MARK) == mark);

        [Fact]
        public void IfcJobOpensAsAProjectWithNativePipesAndStructure()
        {
            string dir = Fixture.Dir();
            // Ten products. gP and gF are the IFC pipe shapes that native pipes replace. gW has no
            // entry in the native file. gS, a column 0.1 m long, and gM, a brace with no profile,
            // cannot be built. Those last three stay IFC shapes.
            string ifcText = Ifc("IFCPIPESEGMENT", "gP", "IFCPIPEFITTING", "gF", "IFCBEAM", "gB", "IFCCOLUMN", "gC", "IFCCOLUMN", "gS",
                "IFCMEMBER", "gM", "IFCPLATE", "gD", "IFCPLATE", "gG", "IFCRAILING", "gR", "IFCWALL", "gW");
            string ifc = Fixture.Write(dir, "plant.ifc", ifcText, json: false);
            // R2 has no GUID and a path of a single point, so it makes no railing; it is written
            // to the native log, and the message counts only R1.
            string native = Fixture.Write(dir, "plant.revit.json", "{'members':["
                + "{'guid':'gB','tag':'B1'," + Beam + ",'start':[0,0,3],'end':[6,0,3]},"
                + "{'guid':'gC','tag':'C1'," + Rhs + ",'start':[0,0,0],'end':[0,0,3]},"
                + "{'guid':'gS','tag':'S1','role':'column','start':[2,0,0],'end':[2,0,0.1],'profile':{'kind':'RHS','width':0.3,'depth':0.3}},"
                + "{'guid':'gM','tag':'M1','role':'brace','start':[0,0,0],'end':[6,0,3]}],"
                + "'plates':[{'guid':'gD','tag':'D1','outline':[[0,0,3],[6,0,3],[6,2,3],[0,2,3]],'thickness':0.008,'top':3},"
                + "{'guid':'gG','tag':'G1','grating':true,'outline':[[0,2,3],[6,2,3],[6,4,3],[0,4,3]],'thickness':0.03,'top':3}],"
                + "'railings':[{'guid':'gR','tag':'R1','path':[[0,0,3],[6,0,3]],'height':1.1},{'tag':'R2','path':[[9,0,3]],'height':1.1}]}");
            var ui = new UIApplication(new Application());
            var request = new BridgeRequest { IfcPath = ifc, PipesPath = Fixture.Write(dir, "pipes.json", Fixture.FourPipes), NativePath = native, Name = "plant" };

            var outcome = BridgeOpenHandler.Open(ui, request);

            Assert.True(outcome.Ok);
            Assert.Equal("Opened the scan model from IFC. Created 2 pipes and 1 elbows, skipped 2 (too short), failed 0. "
                + "(2 IFC pipe shapes replaced by native pipes.) Native: 1 beams/braces, 1 columns, 2 floors, 1 railings. "
                + "3 kept as IFC shapes (could not be made native).", outcome.Message);
            Assert.Equal(ifcText, File.ReadAllText(ifc));
            string saved = Assert.Single(Directory.GetFiles(dir, "*.rvt"));
            // The project is saved beside the job under its name plus a group of 8 digits and a
            // group of 6, and the document takes that file name as its title.
            Assert.Matches(@"/plant \d{8}-\d{6}\.rvt$", saved);
            Document doc = ui.ActiveUIDocument.Document;
            Assert.Equal(Path.GetFileNameWithoutExtension(saved), doc.Title);
            // Only the three kept products remain as DirectShapes, in this order, carrying their
            // IFC GUIDs.
            Assert.Equal(new[] { "gS", "gM", "gW" }, Fixture.All<DirectShape>(doc).Select(Guid));
            Assert.Equal("gB", Guid(ByMark<FamilyInstance>(doc, "B1")));
            Assert.Equal(new[] { "gD", "gG" }, Fixture.All<Floor>(doc).Select(Guid));
            Assert.StartsWith("railing R2: ", File.ReadAllText(Path.Combine(dir, "plant.revit.native.log")));
        }

        static (NativeStructure.Result, Document) Native(string json, UIApplication ui = null)
        {
            string dir = Fixture.Dir();
            ui ??= Fixture.Project(dir);
            Document doc = ui.ActiveUIDocument.Document;
            return (NativeStructure.Run(ui, doc, Fixture.Write(dir, "plant.revit.json", json)), doc);
        }

        [Fact]
        public void SectionFamiliesAreMadeOnceAndReusedAndUnbuildableMembersStayIfc()
        {
            string json = "{'members':["
                + "{'tag':'B1'," + Beam + ",'start':[0,0,3],'end':[6,0,3]},{'tag':'B2'," + Beam + ",'start':[0,2,3],'end':[6,2,3]},"
                + "{'tag':'B3'," + Beam.Replace("0.01}", "0.011}") + ",'start':[0,4,3],'end':[6,4,3]},"
                + "{'tag':'M1','role':'brace','start':[0,0,0],'end':[6,0,3]},"
                + "{'tag':'S1','role':'column','start':[2,0,0],'end':[2,0,0.1],'profile':{'kind':'RHS','width':0.3,'depth':0.3}}]}";
            var ui = Fixture.Project(Fixture.Dir());
            var (r, doc) = Native(json, ui);
            Assert.True(r.Notes.Count == 0, string.Join("|", r.Notes));
            Assert.Equal((3, 3, 0, 1, 1), (r.Families, r.Framing, r.Columns, r.Failed, r.Kept));
            Assert.Equal(new[] { "Framing HEA200 (I 190x200x6.5x10)", "Framing HEA200 (I 190x200x6.5x11)", "Column RHS (RHS 300x300x0)" }.Select(n => Edition.TypePrefix + " " + n),
                Fixture.All<Family>(doc).Select(f => f.Name));
            Assert.Equal("HEA200", ByMark<FamilyInstance>(doc, "B2").Name);

            // A second run finds the families already loaded.
            (r, _) = Native(json, ui);
            // Families counts the families a run uses, whether found or made. It is still 3 on the
            // second run, while the document keeps 3 families and gains 3 more instances, 6 in
            // all.
            Assert.Equal((3, 3), (r.Families, r.Framing));
            Assert.Equal((3, 6), (Fixture.All<Family>(doc).Count, Fixture.All<FamilyInstance>(doc).Count));
        }

        [Fact]
        public void MembersAreTurnedToTheMeasuredAxes()
        {
            // C1 runs downward from 3 m to 0. Its xdir (0.6, 0.8, 0) and ydir (-0.8, 0.6, 0) are
            // unit vectors, square to each other and to the column.
            var (r, doc) = Native("{'members':["
                + "{'tag':'B1'," + Beam + ",'start':[0,0,3],'end':[6,0,3],'xdir':[0,0,1],'ydir':[0,1,0]},"
                + "{'tag':'C1'," + Rhs + ",'start':[1,0,3],'end':[1,0,0],'xdir':[0.6,0.8,0],'ydir':[-0.8,0.6,0]}]}");
            Assert.Equal((1, 1), (r.Framing, r.Columns));
            Transform beam = ByMark<FamilyInstance>(doc, "B1").GetTotalTransform();
            Fixture.Near(new XYZ(0, 1, 0), beam.BasisZ);                   // the depth axis along the measured y
            Transform column = ByMark<FamilyInstance>(doc, "C1").GetTotalTransform();
            Fixture.Near(new XYZ(1 * Ft, 0, 0), column.Origin);            // drawn upward from the lower end
            Fixture.Near(new XYZ(0, 0, 1), column.BasisZ);
            Fixture.Near(new XYZ(0.6, 0.8, 0), column.BasisX);             // the width axis along the measured x
        }

        [Fact]
        public void FloorTypesGoByRoundedThicknessAndGrating()
        {
            string Plate(string tag, double t, bool grating = false) =>
                $"{{'tag':'{tag}','grating':{(grating ? "true" : "false")},'outline':[[0,0,3.2],[1,0,3.2],[1,1,3.2]],'thickness':{t},'top':3.2}}";
            var (r, doc) = Native("{'plates':[" + Plate("a", 0.0081) + "," + Plate("b", 0.0079) + "," + Plate("c", 0.008, true) + "," + Plate("d", 0.001) + "]}");
            Assert.Equal(4, r.Floors);
            // Thickness rounds to whole millimetres: 8.1 and 7.9 mm both give Plate 8 mm, an 8 mm
            // grating gets a type of its own, and 1 mm comes out as Plate 5 mm.
            Assert.Equal(new[] { "Plate 8 mm", "Plate 8 mm", "Grating 8 mm", "Plate 5 mm" }.Select(n => Edition.TypePrefix + " " + n),
                new[] { "a", "b", "c", "d" }.Select(t => ByMark<Floor>(doc, t).Name));
            var made = Fixture.All<FloorType>(doc).Where(t => t.Name.StartsWith(Edition.TypePrefix + " ")).ToList();
            // Only three types are made, since a and b share one. GetWidth is in feet, and 304.8
            // mm per foot turns it back into millimetres.
            Assert.Equal(new[] { 8, 8, 5 }, made.Select(t => (int)System.Math.Round(t.GetCompoundStructure().GetWidth() * 304.8)));
            Floor a = ByMark<Floor>(doc, "a");
            Assert.Equal("Level 2", doc.GetElement(a.LevelId).Name);
            // 3.2 m is about 10.499 ft, so the expected offset of about 0.499 ft takes Level 2 to
            // be at 10 ft.
            Assert.Equal(3.2 * Ft - 10, a.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).AsDouble(), 6);
        }

        [Fact]
        public void OneBareRailingTypePerRailHeightAndAOnePointPathFails()
        {
            // R2's 1.1004 m is 1100.4 mm, which rounds to the same 1100 mm type as R1, so the two
            // railings share one type; R3 has a single point and fails with a note.
            var (r, doc) = Native("{'railings':["
                + "{'tag':'R1','path':[[0,0,3.5],[6,0,3.5]],'height':1.1,'parts':[{'profile':'round','a':[0,0,3.5],'b':[0,0,4.6],'radius':0.024}]},"
                + "{'tag':'R2','path':[[0,2,3.5],[3,2,3.5],[6,2,3.5]],'height':1.1004},{'tag':'R3','path':[[9,0,3]],'height':1.1}]}");
            Assert.Equal((2, 1), (r.Railings, r.Failed));
            Assert.StartsWith("railing R3: ", Assert.Single(r.Notes));
            RailingType type = Fixture.All<RailingType>(doc).Single(t => t.Name == Edition.TypePrefix + " Guard rail 1100 mm");
            Assert.All(Fixture.All<Railing>(doc), rail => Assert.Equal(type.Name, rail.Name));
            Assert.Equal(1.1 * Ft, type.TopRailHeight, 6);
            BalusterPattern pattern = type.BalusterPlacement.BalusterPattern;
            PostPattern posts = type.BalusterPlacement.PostPattern;
            Assert.Equal(1, pattern.GetBalusterCount());
            // The type is bare: every baluster, post and handrail slot holds InvalidElementId,
            // there are no extra rails, and there is no baluster per tread.
            Assert.All(new[] { pattern.GetBaluster(0).BalusterFamilyId, pattern.ExcessLengthFillBalusterId, posts.StartPost.BalusterFamilyId,
                posts.EndPost.BalusterFamilyId, posts.CornerPost.BalusterFamilyId, type.PrimaryHandrailType, type.SecondaryHandrailType },
                id => Assert.Equal(ElementId.InvalidElementId, id));
            Assert.Equal(0, type.RailStructure.GetNonContinuousRailCount());
            Assert.False(type.BalusterPlacement.UseBalusterPerTreadOnStairs);
            Railing r1 = ByMark<Railing>(doc, "R1");
            // The same level arithmetic as for the floors: 3.5 m is about 11.483 ft, less Level
            // 2's 10 ft.
            Assert.Equal(3.5 * Ft - 10, r1.get_Parameter(BuiltInParameter.HANDRAILS_BASE_OFFSET_PARAM).AsDouble(), 6);
            // R1's measured part, a round bar of 0.024 m radius reaching 4.6 m, is kept as one
            // DirectShape, so its top is expected at 4.6 * Ft, about 15.092 ft.
            DirectShape parts = Assert.Single(Fixture.All<DirectShape>(doc));
            Assert.Equal(Edition.ProductName + ": measured parts of R1", Fixture.Param(parts, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS));
            Assert.Equal(4.6 * Ft, parts.get_BoundingBox(null).Max.Z, 3);
        }

        [Fact]
        public void The3DViewNamedBraceWinsAndIsFramedOnTheNextIdlePass()
        {
            string dir = Fixture.Dir();
            var ui = Fixture.Project(dir);
            Document doc = ui.ActiveUIDocument.Document;
            // Three isometric views are made and only the middle one is named {3D}, so the pick
            // goes by name, not by order.
            ElementId type = Fixture.All<ViewFamilyType>(doc)[0].Id;
            View3D.CreateIsometric(doc, type);
            View3D named = View3D.CreateIsometric(doc, type);
            named.Name = "{3D}";
            View3D.CreateIsometric(doc, type);

            // Open is given pipes only, and its console output is kept to show that nothing is
            // zoomed while it runs.
            string during = Fixture.Console(() => BridgeOpenHandler.Open(ui, new BridgeRequest { PipesPath = Fixture.Write(dir, "pipes.json", Fixture.FourPipes) }));

            Assert.Same(named, ui.ActiveUIDocument.ActiveView);
            // The volume-of-interest category, which holds scope boxes, is hidden in the chosen
            // view.
            Assert.True(named.GetCategoryHidden(new ElementId(BuiltInCategory.OST_VolumeOfInterest)));
            Assert.DoesNotContain("Zoom", during);
            // The zoom waits for the first RunEvents after Open and happens only once: the second
            // pass prints nothing.
            Assert.Equal("Zoom {3D}: (-3.828, 10.608, -1.422) to (13.67, 2.515, 7.983)", Fixture.Console(ui.RunEvents).Trim());
            Assert.Equal("", Fixture.Console(ui.RunEvents));
        }
    }
}
