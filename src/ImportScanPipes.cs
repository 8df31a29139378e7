/*
 * Reads a scan JSON file of pipe centrelines and joints, builds native Revit pipes from it, and
 * joins the pipe pairs named by bend joints with elbow fittings. Run first checks the active
 * document and the file, deserializes the file into the private shape classes, and resolves the
 * system type, pipe type and levels. It then makes every model change in one transaction, in two
 * passes. The first pass creates pipes and records them by Id in a dictionary, and the second pass
 * looks pipes up there to place elbows. Points are shifted by an optional origin and converted
 * from metres to internal feet, and diameters snap to the pipe type's catalogue sizes when they
 * are close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace ScanBridge
{
    public static class ImportScanPipes
    {
        /// <summary>
        /// Result of an import: Ok for success, Cancelled for a file without pipes, and Message for
        /// display; Success copies the summary into Message as well.
        /// </summary>
        public class ImportOutcome
        {
            public bool Ok;
            public bool Cancelled;
            public string Message;
            public string Summary;
            public int Pipes;
            public int Fittings;
            public static ImportOutcome Success(string summary, int pipes, int fittings)
            {
                return new ImportOutcome { Ok = true, Summary = summary, Message = summary, Pipes = pipes, Fittings = fittings };
            }
            public static ImportOutcome Fail(string message)
            {
                return new ImportOutcome { Ok = false, Cancelled = false, Message = message };
            }
            public static ImportOutcome Cancel(string message)
            {
                return new ImportOutcome { Ok = false, Cancelled = true, Message = message };
            }
        }

        /// <summary>
        /// Shape of the JSON document; it is deserialized with case-insensitive property matching,
        /// so "pipes" and "Pipes" both bind.
        /// </summary>
        private class ScanFile
        {
            public List<ScanPipe> Pipes { get; set; }
            public List<ScanJoint> Joints { get; set; }
            public RevitOptions Revit { get; set; }
        }

        private class RevitOptions
        {
            public string PipeTypeName { get; set; }
            public string SystemTypeName { get; set; }
            public string LevelName { get; set; }
            /// <summary>
            /// Subtracted in scan metres from every point before conversion; toXyz reads indices 0
            /// to 2 of it.
            /// </summary>
            public double[] OriginShift { get; set; }
        }

        private class ScanJoint
        {
            public string A { get; set; }
            public string B { get; set; }
            public string Kind { get; set; }
            /// <summary>
            /// Bend point in scan metres, mapped through the same toXyz as the pipe ends.
            /// </summary>
            public double[] Vertex { get; set; }
            public double DeflectionDeg { get; set; }
        }

        private class ScanPipe
        {
            public string Id { get; set; }
            public double[] Start { get; set; }
            public double[] End { get; set; }
            public double Diameter { get; set; }
            /// <summary>
            /// In metres and only compared with MinLengthMeters; the pipe itself is drawn from its
            /// start and end points.
            /// </summary>
            public double Length { get; set; }
            public double Confidence { get; set; }
            public bool Structural { get; set; }
            public ScanAnalysis Analysis { get; set; }
        }

        private class ScanAnalysis
        {
            public ScanCenterline Centerline { get; set; }
        }

        private class ScanCenterline
        {
            public double[] Start { get; set; }
            public double[] End { get; set; }
        }

        /// <summary>
        /// Five centimetres; pipes whose Length is below this are skipped.
        /// </summary>
        private const double MinLengthMeters = 0.05;

        public static ImportOutcome Run(UIApplication app, string path)
        {
            // A null app and an app with no open document both end in the same Fail.
            UIDocument uiDoc = app != null ? app.ActiveUIDocument : null;
            if (uiDoc == null)
            {
                return ImportOutcome.Fail("Open a Revit project before importing the scan.");
            }
            Document doc = uiDoc.Document;
            if (doc.IsFamilyDocument)
            {
                return ImportOutcome.Fail("Open a project, not a family.");
            }

            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return ImportOutcome.Fail("pipes.json was not found: " + path);
            }

            ScanFile scan;
            try
            {
                // Any read or parse exception becomes a Fail carrying the exception message.
                scan = JsonSerializer.Deserialize<ScanFile>(
                    File.ReadAllText(path),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (Exception ex)
            {
                return ImportOutcome.Fail("Could not read " + path + ": " + ex.Message);
            }
            // An empty pipe list gives a Cancel rather than a Fail, so callers can tell the two
            // apart.
            if (scan == null || scan.Pipes == null || scan.Pipes.Count == 0)
            {
                return ImportOutcome.Cancel("pipes.json contains no pipes.");
            }

            // Coordinate mapping: scan metres (minus optional origin shift) -> feet.
            Func<double, double> toFt = v => UnitUtils.ConvertToInternalUnits(v, UnitTypeId.Meters);
            // Example: with shift [100, 200, 0], the point [101, 200, 3] becomes (1, 0, 3) m,
            // which is about (3.28, 0, 9.84) ft.
            double[] shift = scan.Revit?.OriginShift ?? new double[] { 0, 0, 0 };
            Func<double[], XYZ> toXyz = (a) => new XYZ(
                toFt(a[0] - shift[0]), toFt(a[1] - shift[1]), toFt(a[2] - shift[2]));

            // Type and level resolution: by name when given, else the first one in the project.
            PipingSystemType systemType = PickByName<PipingSystemType>(doc, scan.Revit?.SystemTypeName);
            // PickByName falls back to the first element of the type when the name is absent or
            // unmatched, so null here means the project has none.
            PipeType pipeType = PickByName<PipeType>(doc, scan.Revit?.PipeTypeName);
            if (systemType == null || pipeType == null)
            {
                return ImportOutcome.Fail("The project has no piping system type or pipe type.");
            }

            // Sorted by ascending elevation, which NearestLevelBelow depends on.
            List<Level> levels = new FilteredElementCollector(doc)
                .OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
            if (levels.Count == 0)
            {
                return ImportOutcome.Fail("The project has no levels.");
            }

            // A LevelName that matches no level leaves this null, so each pipe falls back to the
            // nearest level below it.
            Level fixedLevel = string.IsNullOrWhiteSpace(scan.Revit?.LevelName)
                ? null : levels.FirstOrDefault(l => l.Name == scan.Revit.LevelName);

            // Read once for all pipes; an empty list makes every pipe keep its measured outer
            // diameter.
            List<MepSizeInfo> knownSizes = ReadSizes(doc, pipeType);

            StringBuilder errors = new StringBuilder();
            int pipesMade = 0, fittings = 0, skipped = 0, failed = 0;
            Dictionary<string, Pipe> created = new Dictionary<string, Pipe>();

            using (Transaction t = new Transaction(doc, "SIMS 3D: native pipes"))
            {
                // Pipes and elbows share one transaction, which is committed once after both
                // passes even when some items failed.
                t.Start();

                foreach (ScanPipe p in scan.Pipes)
                {
                    Pipe pipe = null;
                    try
                    {
                        // Structural members and very short pieces are skipped.
                        if (p.Structural) { skipped++; continue; }
                        // Structural and short pieces both add to the same skipped counter.
                        if (p.Length < MinLengthMeters) { skipped++; continue; }

                        // The analysed centreline is preferred, and each endpoint falls back to
                        // the raw point on its own.
                        double[] start = p.Analysis?.Centerline?.Start ?? p.Start;
                        double[] end = p.Analysis?.Centerline?.End ?? p.End;
                        XYZ sp = toXyz(start);
                        XYZ se = toXyz(end);

                        // The lower endpoint's Z in feet chooses the level when no fixed level was
                        // named.
                        Level level = fixedLevel ?? NearestLevelBelow(levels, Math.Min(sp.Z, se.Z));

                        pipe = Pipe.Create(doc, systemType.Id, pipeType.Id, level.Id, sp, se);

                        // Size. Take the catalogue size whose outer diameter is closest to the
                        // measured one; if none is within 15%, keep the measured OD.
                        double measuredOd = toFt(p.Diameter);
                        // Example: a measured 0.100 m OD against a catalogue OD of 0.1143 m
                        // differs by 0.0143 m, which is under 15% of 0.100 (0.015), so that size's
                        // nominal diameter is written. A zero diameter sets a zero threshold, so
                        // the measured value is kept.
                        MepSizeInfo picked = knownSizes
                            .OrderBy(s => Math.Abs(s.Outer - measuredOd))
                            .FirstOrDefault();
                        double diameterFt = (picked != null && Math.Abs(picked.Outer - measuredOd) < 0.15 * measuredOd)
                            ? picked.Nominal : measuredOd;

                        // The diameter is set only when the parameter exists and is writable;
                        // otherwise the pipe keeps the type's size.
                        Parameter dia = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                        if (dia != null && !dia.IsReadOnly) dia.Set(diameterFt);

                        // Provenance stays on the element: which scan pipe it came from.
                        Parameter mark = pipe.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                        // Example value: "scan:P12 conf=0.87", with the confidence formatted to
                        // two decimals.
                        if (mark != null && !mark.IsReadOnly)
                            mark.Set("scan:" + p.Id + " conf=" + p.Confidence.ToString("0.00"));

                        ++pipesMade;
                        // A repeated Id overwrites the entry, so joints naming it attach to the
                        // last pipe created with that Id; a pipe without an Id takes no joints.
                        if (p.Id != null) created[p.Id] = pipe;
                    }
                    catch (Exception ex)
                    {
                        // A failed pipe leaves nothing behind in the model.
                        if (pipe != null) doc.Delete(pipe.Id);
                        // The error is logged under the pipe's Id and the loop goes on to the next
                        // pipe.
                        ++failed;
                        errors.AppendLine(p.Id + ": " + ex.Message);
                    }
                }

                // Bends: place an elbow between the two pipe ends at each bend vertex.
                double joinTol = toFt(0.75); // bend vertices must sit within 0.75 m of a pipe end
                // A missing joint list is treated as empty.
                foreach (ScanJoint joint in scan.Joints ?? new List<ScanJoint>())
                {
                    // Only the exact, case-sensitive kind "bend" with both pipe Ids and a vertex
                    // is handled.
                    if (joint.Kind != "bend" || joint.Vertex == null || joint.A == null || joint.B == null) continue;
                    // Both pipes must have been created in this run; joints that name skipped or
                    // failed pipes are passed over without an error entry.
                    if (!created.TryGetValue(joint.A, out Pipe a) || !created.TryGetValue(joint.B, out Pipe b)) continue;
                    XYZ vertex = toXyz(joint.Vertex);

                    // Each pipe contributes its free end that lies nearest the vertex and within
                    // the tolerance.
                    Connector ca = FindEndConnector(a, vertex, joinTol);
                    Connector cb = FindEndConnector(b, vertex, joinTol);
                    // If either end is out of reach, the joint is dropped silently.
                    if (ca == null || cb == null) continue;

                    try
                    {
                        doc.Create.NewElbowFitting(ca, cb);
                        ++fittings;
                    }
                    catch (Exception ex)
                    {
                        // A failed elbow is logged, and both pipes stay in the model.
                        errors.AppendLine("bend " + joint.A + "-" + joint.B + ": " + ex.Message);
                    }
                }

                t.Commit();
            }

            string summary =
                "Created " + pipesMade + " pipes and " + fittings + " elbows, " +
                "skipped " + skipped + " (too short), failed " + failed + ".";
            if (errors.Length > 0) summary += "\n\n" + errors;
            // Success is returned even if every pipe failed; the counts and the error text carry
            // that detail.
            return ImportOutcome.Success(summary, pipesMade, fittings);
        }

        // ---------- helpers ----------

        private static T PickByName<T>(Document doc, string name) where T : Element
        {
            // Name matching is exact and case-sensitive; the result is null when the project has
            // no element of type T.
            var all = new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().ToList();
            if (!string.IsNullOrWhiteSpace(name))
            {
                T byName = all.FirstOrDefault(e => e.Name == name);
                if (byName != null) return byName;
            }
            return all.FirstOrDefault();
        }

        /// <summary>
        /// Walks the ascending levels and keeps the last one at or below z plus 0.01 ft, returning
        /// the lowest level when all lie above z. Example: with levels at 0, 10 and 20 ft and z =
        /// 12, it returns the 10 ft level.
        /// </summary>
        private static Level NearestLevelBelow(List<Level> levels, double z)
        {
            Level best = levels[0];
            foreach (Level l in levels)
            {
                if (l.Elevation <= z + 0.01) best = l;
            }
            return best;
        }

        /// <summary>
        /// Returns the unconnected End connector closest to the point within the tolerance, or
        /// null. Skipping connected ends keeps an end that already has an elbow from being used
        /// again, and on equal distances the later connector wins.
        /// </summary>
        private static Connector FindEndConnector(Pipe pipe, XYZ at, double tolerance)
        {
            ConnectorManager cm = pipe?.ConnectorManager;
            if (cm == null) return null;
            Connector best = null;
            double bestDist = tolerance;
            foreach (Connector c in cm.Connectors)
            {
                if (c.ConnectorType != ConnectorType.End || c.IsConnected) continue;
                double d = c.Origin.DistanceTo(at);
                if (d <= bestDist) { best = c; bestDist = d; }
            }
            return best;
        }

        private class MepSizeInfo
        {
            public double Nominal;
            public double Outer;
        }

        /// <summary>
        /// Collects the nominal and outer diameters of the first segment routing rule whose part is
        /// a PipeSegment with sizes. If an exception occurs, it returns whatever was gathered
        /// before it.
        /// </summary>
        private static List<MepSizeInfo> ReadSizes(Document doc, PipeType pipeType)
        {
            var list = new List<MepSizeInfo>();
            try
            {
                RoutingPreferenceManager rpm = pipeType.RoutingPreferenceManager;
                int n = rpm.GetNumberOfRules(RoutingPreferenceRuleGroupType.Segments);
                for (int i = 0; i < n; i++)
                {
                    RoutingPreferenceRule rule = rpm.GetRule(RoutingPreferenceRuleGroupType.Segments, i);
                    // Rules whose part is not a PipeSegment are skipped.
                    if (!(doc.GetElement(rule.MEPPartId) is PipeSegment seg)) continue;
                    foreach (MEPSize size in seg.GetSizes())
                    {
                        list.Add(new MepSizeInfo { Nominal = size.NominalDiameter, Outer = size.OuterDiameter });
                    }
                    if (list.Count > 0) break; // stop at the first segment that lists sizes
                }
            }
            catch
            {
                // No reachable size list: callers keep the measured diameter as-is.
            }
            return list;
        }
    }
}
