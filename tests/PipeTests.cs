/*
 * Tests the pipe import from pipes.json in two ways: through the bridge's open request, which
 * creates and saves a new project, and through ImportScanPipes.Run on a prepared project. Input
 * JSON is in metres and built by small helpers, while assertions compare in Revit feet via Ft.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Xunit;

namespace ScanBridge.Tests
{
    public class PipeTests
    {
        /// <summary>
        /// These are feet per metre, since a foot is 0.3048 m, so multiplying a metre value by it
        /// gives Revit's internal length.
        /// </summary>
        const double Ft = 1 / 0.3048;

        [Fact]
        public void PipesOnlyJobOpensANewProjectWithItsPipes()
        {
            string dir = Fixture.Dir();
            var ui = new UIApplication(new Application());
            var request = new BridgeRequest { Type = "open", PipesPath = Fixture.Write(dir, "pipes.json", Fixture.FourPipes), Name = "plant" };

            var outcome = BridgeOpenHandler.Open(ui, request);

            Assert.True(outcome.Ok);
            Assert.Equal("Created 2 pipes and 1 elbows, skipped 2 (too short), failed 0. Pipes only: no IFC model came with this job.", outcome.Message);
            Assert.Equal((2, 1), (outcome.Pipes, outcome.Fittings));
            string saved = Assert.Single(Directory.GetFiles(dir, "*.rvt"));
            // The saved name is the edition prefix and the request Name, followed by eight digits,
            // a dash and six digits.
            Assert.Matches("/" + Edition.TypePrefix + @" plant \d{8}-\d{6}\.rvt$", saved);
            Document doc = ui.ActiveUIDocument.Document;
            Assert.Equal(Path.GetFileNameWithoutExtension(saved), doc.Title);
            // The message reports two of the four pipes skipped as too short, so only p1 and p2
            // carry a scan comment.
            Assert.Equal(new[] { "scan:p1 conf=0.93", "scan:p2 conf=0.00" },
                Fixture.All<Pipe>(doc).Select(p => Fixture.Param(p, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)));
            Assert.Single(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_PipeFitting));
            Assert.IsType<View3D>(ui.ActiveUIDocument.ActiveView);
        }

        /// <summary>
        /// Each call gets a fresh directory and project, so the document holds only what this JSON
        /// created.
        /// </summary>
        static (ImportScanPipes.ImportOutcome, Document) Run(string json)
        {
            string dir = Fixture.Dir();
            var ui = Fixture.Project(dir);
            return (ImportScanPipes.Run(ui, Fixture.Write(dir, "pipes.json", json)), ui.ActiveUIDocument.Document);
        }

        /// <summary>
        /// Coordinates are in metres. The length key defaults to 1 and comes before the extra text,
        /// so a test overrides it by appending a second length key.
        /// </summary>
        static string Pipe(string id, double[] a, double[] b, string more = "") =>
            $"{{'id':'{id}','start':[{a[0]},{a[1]},{a[2]}],'end':[{b[0]},{b[1]},{b[2]}],'length':1{more}}}";

        static string Level(Pipe p) => p.Document.GetElement(p.LevelId).Name;

        [Fact]
        public void DiameterTakesTheNominalSizeOnlyWithin15PercentOfACatalogueOuterDiameter()
        {
            // 0.11 m is about 4 % under the 114.3 mm outer diameter, well inside 15 %, so pipe a
            // snaps to 4 inch, which is 4/12 ft.
            var (_, doc) = Run("{'pipes':[" + Pipe("a", new[] { 0, 0, 0.0 }, new[] { 1, 0, 0.0 }, ",'diameter':0.11") + ","
                + Pipe("b", new[] { 0, 1, 0.0 }, new[] { 1, 1, 0.0 }, ",'diameter':0.5") + "]}");
            var d = Fixture.All<Pipe>(doc).Select(p => p.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsDouble()).ToList();
            Assert.Equal(4.0 / 12, d[0], 6);     // 114.3 mm outside: 4 inch nominal
            Assert.Equal(0.5 * Ft, d[1], 6);     // nothing within 15 %: the measured diameter
        }

        [Fact]
        public void StructuralAndShortPipesAreSkippedAndABadPipeFails()
        {
            // Pipe s counts as skipped because it is structural. Pipe short is skipped by its
            // length of 0.04 even though its ends are 3 m apart. Pipe zero, with identical ends,
            // fails, and ok at 0.06 is created.
            var (o, doc) = Run("{'pipes':[" + Pipe("s", new[] { 0, 0, 0.0 }, new[] { 2, 0, 0.0 }, ",'structural':true") + ","
                + Pipe("short", new[] { 0, 0, 0.0 }, new[] { 3, 0, 0.0 }, ",'length':0.04") + ","
                + Pipe("zero", new[] { 1, 1, 1.0 }, new[] { 1, 1, 1.0 }) + ","
                + Pipe("ok", new[] { 0, 0, 0.0 }, new[] { 0.06, 0, 0 }, ",'length':0.06") + "]}");
            Assert.True(o.Ok);
            Assert.StartsWith("Created 1 pipes and 0 elbows, skipped 2 (too short), failed 1.\n\nzero: ", o.Message);
            Assert.Single(Fixture.All<Pipe>(doc));
        }

        [Fact]
        public void CenterlineEndsWinOneByOneAndTheOriginShiftComesOff()
        {
            // The start takes the centerline point (2,0,1) minus the shift (1,0,0.5), giving
            // (1,0,0.5). The end has no centerline, so it becomes (5,0,0) minus the shift, which
            // is (4,0,-0.5), in metres before the Ft conversion.
            var (_, doc) = Run("{'revit':{'originShift':[1,0,0.5]},'pipes':["
                + Pipe("a", new[] { 0, 0, 0.0 }, new[] { 5, 0, 0.0 }, ",'analysis':{'centerline':{'start':[2,0,1]}}") + "]}");
            var ends = Fixture.All<Pipe>(doc).Single().ConnectorManager.Connectors.Select(c => c.Origin).ToList();
            Fixture.Near(new XYZ(1 * Ft, 0, 0.5 * Ft), ends[0]);
            Fixture.Near(new XYZ(4 * Ft, 0, -0.5 * Ft), ends[1]);
        }

        [Fact]
        public void LevelIsTheNamedOneElseTheOneBelowTheLowerEnd()
        {
            // Level 2 stands at 10 ft, 3.048 m.
            string pipes = Pipe("high", new[] { 0, 0, 3.5 }, new[] { 1, 0, 4.0 }) + "," + Pipe("low", new[] { 0, 0, 3.5 }, new[] { 1, 0, 2.0 });
            // No level is named Nowhere, so each pipe goes to the level under its lower end.
            // high's lowest point is at 3.5 m, above 3.048 m, so it gets Level 2. low reaches down
            // to 2.0 m, so it gets Level 1.
            var (_, doc) = Run("{'revit':{'levelName':'Nowhere'},'pipes':[" + pipes + "]}");
            Assert.Equal(new[] { "Level 2", "Level 1" }, Fixture.All<Pipe>(doc).Select(Level));
            (_, doc) = Run("{'revit':{'levelName':'Level 1'},'pipes':[" + pipes + "]}");
            Assert.Equal(new[] { "Level 1", "Level 1" }, Fixture.All<Pipe>(doc).Select(Level));
        }

        [Fact]
        public void ElbowsOnlyForBendsWithinReachOfFreePipeEnds()
        {
            string Bend(string a, string b, string kind, string at) => $"{{'a':'{a}','b':'{b}','kind':'{kind}','vertex':[{at}]}}";
            var (o, doc) = Run("{'pipes':["
                + Pipe("a", new[] { 0, 0, 0.0 }, new[] { 2, 0, 0.0 }) + "," + Pipe("b", new[] { 2, 0, 0.0 }, new[] { 2, 2, 0.0 }) + ","
                + Pipe("c", new[] { 2, 0, 0.0 }, new[] { 2, -2, 0.0 }) + ","
                + Pipe("e", new[] { 10, 0, 0.0 }, new[] { 12, 0, 0.0 }) + "," + Pipe("f", new[] { 12.5, 0, 0 }, new[] { 12.5, 2, 0.0 }) + ","
                + Pipe("g", new[] { 20, 0, 0.0 }, new[] { 22, 0, 0.0 }) + "," + Pipe("h", new[] { 22, 0, 0.0 }, new[] { 22, 2, 0.0 }) + "],'joints':["
                + Bend("a", "b", "bend", "2,0,0") + ","      // made
                + Bend("a", "c", "bend", "2,0,0") + ","      // a's end is taken
                + Bend("e", "f", "bend", "12.3,0,0") + ","   // made: ends 0.3 m and 0.2 m away
                + Bend("g", "h", "Bend", "22,0,0") + "," + Bend("g", "h", "tee", "22,0,0") + ","
                + Bend("g", "h", "bend", "22,0.8,0") + ","   // g's end is 0.8 m away
                + Bend("g", "zz", "bend", "22,0,0") + ","
                + "{'b':'h','kind':'bend','vertex':[22,0,0]}]}");   // no a: skipped, not thrown
            // Only a-b and e-f yield elbows. The capitalised Bend and the tee make none, and
            // neither do the out-of-reach vertex, the unknown zz or the joint without a.
            Assert.Equal(2, o.Fittings);
            Assert.Equal(2, new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_PipeFitting).Count());
            // These are the connectors of a, b and c in order. a joins only at its end and b only
            // at its start, while c stays free because a-c made no elbow.
            Assert.Equal(new[] { false, true, true, false, false, false },
                Fixture.All<Pipe>(doc).Take(3).SelectMany(p => p.ConnectorManager.Connectors.Select(c => c.IsConnected)));
        }

        [Fact]
        public void NoPipesCancelsAndAMissingFileOrDocumentFails()
        {
            // An empty pipes list is reported as cancelled, not as a failure.
            var (empty, _) = Run("{'pipes':[]}");
            Assert.True(empty.Cancelled);
            Assert.Equal("pipes.json contains no pipes.", empty.Message);

            string dir = Fixture.Dir();
            var missing = ImportScanPipes.Run(Fixture.Project(dir), Path.Combine(dir, "none.json"));
            Assert.False(missing.Ok || missing.Cancelled);
            Assert.StartsWith("pipes.json was not found", missing.Message);

            // A bare UIApplication has no active document, so the import fails with the
            // open-a-project message.
            var noDocument = ImportScanPipes.Run(new UIApplication(new Application()), Fixture.Write(dir, "pipes.json", Fixture.FourPipes));
            Assert.False(noDocument.Ok || noDocument.Cancelled);
            Assert.Equal("Open a Revit project before importing the scan.", noDocument.Message);
        }
    }
}
