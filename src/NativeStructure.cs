using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Architecture;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ScanBridge
{
    /// <summary>
    /// Rebuild a Scan-to-BIM job's structural members as NATIVE Revit elements — real
    /// beams, braces and columns (Structural Framing / Structural Columns) with the measured
    /// profile, plus floors and railings, instead of the IFC "shape" proxies already placed
    /// in the project.
    ///
    /// Each measured element that could be made native replaces its IFC shape (matched by
    /// GUID); an element that Revit will not model natively stays as its IFC shape.
    /// </summary>
    public static class NativeStructure
    {
        /// <summary>
        /// 1 m is 3.2808 ft, for example 2 m becomes 6.5617 ft.
        /// </summary>
        const double Ft = 1.0 / 0.3048;   // metres -> feet (Revit's internal unit)

        public sealed class Result
        {
            public int Framing, Columns, Floors, Railings;   // rebuilt as native Revit elements
            public int Replaced, Failed, Kept;               // replaced shapes, could not make native, kept as IFC
            public int Families;                             // distinct profiled family types loaded
            public List<string> Notes = new List<string>();
            public string Summary()
            {
                var bits = new List<string>();
                if (Framing > 0) bits.Add($"{Framing} beams/braces");
                if (Columns > 0) bits.Add($"{Columns} columns");
                if (Floors > 0) bits.Add($"{Floors} floors");
                if (Railings > 0) bits.Add($"{Railings} railings");
                string what = bits.Count > 0 ? "Native: " + string.Join(", ", bits) + "." : "No native structure created.";
                // Failed and Kept are reported together as items left as IFC shapes.
                if (Failed + Kept > 0) what += $" {Failed + Kept} kept as IFC shapes (could not be made native).";
                return what;
            }
        }

        /// <summary>Rebuild the side's structure natively; returns what was created and replaced.</summary>
        public static Result Run(UIApplication uiapp, Document doc, string path)
        {
            var result = new Result();
            // A missing sidecar is not an error and returns an empty result with one note.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) { result.Notes.Add("no native sidecar"); return result; }
            Side side = JsonSerializer.Deserialize<Side>(File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A file holding JSON null returns an empty result without a note.
            if (side == null) return result;

            // The IFC shapes the import placed (GUID -> shape), and the translation that puts
            // the measured coordinates on the project coordinates.
            var shapes = IfcShapesByGuid(doc);
            // The offset is taken from the IFC shapes while they still exist. They are deleted
            // only at the end, so this must run before anything is replaced.
            XYZ offset = FrameOffset(doc, side, shapes);
            // Converts measured metres into project feet and then shifts them onto the project
            // frame. For example, [1,0,0] becomes (3.2808 ft, 0, 0) plus the offset.
            Func<double[], XYZ> P = v => new XYZ(v[0] * Ft, v[1] * Ft, v[2] * Ft) + offset;

            // Every distinct profiled family is made ONCE, up front, OUTSIDE the project
            // transaction (making a family opens another document).
            var fams = new Dictionary<string, FamilySymbol>();
            foreach (var m in side.Members ?? new List<Member>())
            {
                if (m.Profile == null) continue;
                bool isColumn = m.Role == "column";
                string key = FamilyKey(m, isColumn);
                if (fams.ContainsKey(key)) continue;
                try
                {
                    // A family already loaded under this key is reused, for example from an
                    // earlier run. It is counted in Families just like a newly made one.
                    FamilySymbol fs = FindSymbol(doc, key) ?? MakeFamily(uiapp.Application, doc, m, key, isColumn);
                    fams[key] = fs;
                    if (fs != null) result.Families++;
                }
                catch (Exception e)
                {
                    // A failed section is stored as null, so later members with the same key skip
                    // it here instead of rebuilding it. The member loop then counts each of them
                    // as Failed.
                    fams[key] = null;
                    result.Notes.Add("family " + key + ": " + e.Message);
                }
            }

            using (Transaction t = new Transaction(doc, "SIMS 3D: native structure"))
            {
                FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                var keeper = new KeepGoing();
                fho.SetFailuresPreprocessor(keeper);
                // If the transaction rolls back, the failures raised in it are cleared with it.
                fho.SetClearAfterRollback(true);
                t.SetFailureHandlingOptions(fho);
                t.Start();

                // LevelBelow relies on this ascending order to pick the highest level at or below
                // a height.
                var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                    .OrderBy(l => l.Elevation).ToList();
                // LevelBelow indexes levels[0], so the list must never be empty. A project with no
                // level gets one at elevation 0.
                if (levels.Count == 0) levels.Add(Level.Create(doc, 0));

                // native element -> the IFC shape it replaces; the shapes are removed only
                // after this transaction has committed
                var replaced = new Dictionary<ElementId, ElementId>();

                foreach (var m in side.Members ?? new List<Member>())
                {
                    bool isColumn = m.Role == "column";
                    FamilySymbol fs = null;
                    if (m.Profile != null) fams.TryGetValue(FamilyKey(m, isColumn), out fs);
                    // A member with no profile or no usable family counts as Failed, not as Kept.
                    if (fs == null) { result.Failed++; continue; }
                    try
                    {
                        // A symbol must be active before an instance of it can be placed, and the
                        // regenerate applies the activation.
                        if (!fs.IsActive) { fs.Activate(); doc.Regenerate(); }
                        XYZ a = P(m.Start), b = P(m.End);
                        // The column line must run upward from the lower end, so the ends are
                        // swapped when the measured start is the higher one.
                        if (isColumn && a.Z > b.Z) { var tmp = a; a = b; b = tmp; }

                        // a column no longer than its own section is a base plate, not a
                        // column: it stays as its IFC shape (a kept item)
                        if (isColumn && Stubby(a, b, m))
                        {
                            result.Kept++;
                            continue;
                        }

                        // The member is hosted on the level below its lower end.
                        Level lv = LevelBelow(levels, Math.Min(a.Z, b.Z));
                        var fi = doc.Create.NewFamilyInstance(Line.CreateBound(a, b), fs, lv,
                            isColumn ? StructuralType.Column
                                     : (m.Role == "beam" ? StructuralType.Beam : StructuralType.Brace));

                        if (!isColumn)
                        {
                            // the section sits on its own line: justified at its origin both ways
                            Set(fi, BuiltInParameter.Z_JUSTIFICATION, 2);
                            Set(fi, BuiltInParameter.Y_JUSTIFICATION, 2);
                            // and the ends are NOT joined, so neighbouring members are not
                            // welded into one merged member
                            try { StructuralFramingUtils.DisallowJoinAtEnd(fi, 0); } catch { }
                            try { StructuralFramingUtils.DisallowJoinAtEnd(fi, 1); } catch { }
                        }
                        // The placed instance is regenerated first so that GetTotalTransform in
                        // Orient reflects its justified geometry.
                        doc.Regenerate();
                        // orient the family about its own line by the measured local axes
                        Orient(doc, fi, a, b, V(m.Ydir), V(m.Xdir), isColumn);

                        Tag(fi, m.Guid, m.Tag, m.Name);
                        if (isColumn) result.Columns++; else result.Framing++;
                        // Only a member whose GUID matches an existing shape is queued for
                        // replacement. Others are added alongside.
                        if (m.Guid != null && shapes.TryGetValue(m.Guid, out Element shape))
                            replaced[fi.Id] = shape.Id;
                    }
                    catch (Exception e)
                    {
                        result.Failed++;
                        Note(result, "member " + m.Tag, e);
                    }
                }

                // the measured floor panels: each as a native floor of the measured
                // thickness and real outline, on a Plate or Grating floor type
                var plateTypes = new Dictionary<int, ElementId>();
                foreach (var p in side.Plates ?? new List<Plate>())
                {
                    try
                    {
                        // The outline comes first and each hole follows as its own loop.
                        var loops = new List<CurveLoop> { Loop(p.Outline, P) };
                        foreach (var h in p.Holes ?? new List<List<double[]>>()) loops.Add(Loop(h, P));
                        double topZ = p.Top * Ft + offset.Z;
                        Level mount = LevelBelow(levels, topZ);
                        // Types are shared across plates of the same rounded thickness and kind.
                        ElementId typeId = FloorType(doc, plateTypes, p.Thickness, p.Grating);
                        Floor f = Floor.Create(doc, loops, typeId, mount.Id);
                        // the measured top
                        Set(f, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, topZ - mount.Elevation);
                        Tag(f, p.Guid, p.Tag, p.Name);
                        result.Floors++;
                        if (p.Guid != null && shapes.TryGetValue(p.Guid, out Element pshape))
                            replaced[f.Id] = pshape.Id;
                    }
                    catch (Exception e)
                    {
                        result.Failed++;
                        Note(result, "plate " + p.Tag, e);
                    }
                }

                // the measured guard rail: one native railing from its first to its last point
                var rails = new Dictionary<int, ElementId>();
                foreach (var rj in side.Railings ?? new List<Rail>())
                {
                    try
                    {
                        // Only the first and last path points are used, so the railing is one
                        // straight run. A one-point path gives a zero-length line, which throws
                        // and counts as failed.
                        XYZ p1 = P(rj.Path[0]), p2 = P(rj.Path[rj.Path.Count - 1]);
                        Level lv = LevelBelow(levels, p1.Z);
                        var baseLoop = new CurveLoop();
                        // The base line is drawn at the level's height and raised to the measured
                        // base by the offset set below.
                        baseLoop.Append(Line.CreateBound(new XYZ(p1.X, p1.Y, lv.Elevation),
                                                         new XYZ(p2.X, p2.Y, lv.Elevation)));
                        ElementId rt = RailingType(doc, rails, rj.Height);
                        // A project without any railing type leaves every railing as its IFC
                        // shape.
                        if (rt == null || rt == ElementId.InvalidElementId) { result.Failed++; continue; }
                        Railing rr = Railing.Create(doc, baseLoop, rt, lv.Id);
                        // the type was stripped of the template's balusters, posts and handrails
                        // when it was made; here the railing is raised to the measured base
                        Set(rr, BuiltInParameter.HANDRAILS_BASE_OFFSET_PARAM, p1.Z - lv.Elevation);
                        Tag(rr, rj.Guid, rj.Tag, rj.Name);
                        result.Railings++;
                        // the measured PARTS - the posts (cylinders) and rails (flats) of the
                        // scan's own geometry, as one shape
                        try { RailPartsShape(doc, rj, P); } catch (Exception e) { Note(result, "railing parts " + rj.Tag, e); }
                        if (rj.Guid != null && shapes.TryGetValue(rj.Guid, out Element rshape))
                            replaced[rr.Id] = rshape.Id;
                    }
                    catch (Exception e)
                    {
                        result.Failed++;
                        Note(result, "railing " + rj.Tag, e);
                    }
                }

                // Unresolved errors roll everything back. Only the created counts are reset:
                // Failed and Kept stay, the families loaded before the transaction remain in the
                // project, and no IFC shape is removed.
                if (t.Commit() != TransactionStatus.Committed)
                {
                    result.Columns = result.Framing = result.Floors = result.Railings = 0;
                    result.Notes.Add("Revit refused the native elements; the IFC shapes are kept");
                    return result;
                }
                // `keeper.Deleted` holds the elements the failure preprocessor deleted because
                // Revit could not model them natively; their IFC shapes stay.
                if (keeper.Deleted.Count > 0)
                {
                    // These are counted as kept and taken off the Framing, Columns, Floors and
                    // Railings totals.
                    result.Kept += keeper.Deleted.Count;
                    int Gone(BuiltInCategory c) => keeper.DeletedCategories.Count(id => id == new ElementId(c));
                    result.Framing -= Gone(BuiltInCategory.OST_StructuralFraming); result.Columns -= Gone(BuiltInCategory.OST_StructuralColumns);
                    result.Floors -= Gone(BuiltInCategory.OST_Floors); result.Railings -= Gone(BuiltInCategory.OST_StairsRailing);
                    result.Notes.Add($"{keeper.Deleted.Count} element(s) Revit could not model natively stay IFC shapes: " +
                                     string.Join("; ", keeper.Reasons.Take(3)));
                }
                // Replace is the point: a native element must not sit doubled under its own
                // proxy. Removed only after the project transaction committed, and only for
                // native elements that survived it, so a failed run leaves the IFC shapes standing.
                var shapesToRemove = replaced
                    .Where(p => doc.GetElement(p.Key) != null)
                    .Select(p => p.Value).ToList();
                if (shapesToRemove.Count > 0)
                {
                    using (Transaction t2 = new Transaction(doc, "SIMS 3D: replace IFC shapes"))
                    {
                        t2.Start();
                        try
                        {
                            // All shapes go in one delete. If it throws or the commit does not go
                            // through, the whole replacement is undone and Replaced stays 0, while
                            // the native elements remain.
                            doc.Delete(shapesToRemove);
                            if (t2.Commit() == TransactionStatus.Committed) result.Replaced = shapesToRemove.Count;
                        }
                        catch (Exception e) { t2.RollBack(); Note(result, "replace IFC shapes", e); }
                    }
                }
            }
            return result;

            bool Stubby(XYZ a, XYZ b, Member m)
            {
                // a column no longer than the largest of its depth, width and diameter
                double max = new[] { D(m, "depth"), D(m, "width"), D(m, "diameter") }.Max() * Ft;
                return a.DistanceTo(b) <= max;
            }
        }

        // ------------------------------------------------------------ placement

        /// <summary>The anchored IFC shapes in this model, by the scan object's GUID.</summary>
        static Dictionary<string, Element> IfcShapesByGuid(Document doc)
        {
            var d = new Dictionary<string, Element>();
            // Only DirectShape instances are considered. Native elements that Tag later gives the
            // same GUID are not DirectShapes, so a re-run does not take them for shapes to
            // replace.
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).WhereElementIsNotElementType())
            {
                string g = e.get_Parameter(BuiltInParameter.IFC_GUID)?.AsString();
                // Falls back to a shared parameter named IfcGUID when the built-in parameter is
                // empty.
                if (string.IsNullOrEmpty(g)) g = e.LookupParameter("IfcGUID")?.AsString();
                // If two shapes carry the same GUID, the first one found is the one replaced.
                if (!string.IsNullOrEmpty(g) && !d.ContainsKey(g)) d[g] = e;
            }
            return d;
        }

        /// <summary>
        /// The translation that puts the model on the project coordinates: per axis, the median
        /// of the differences between each placed IFC shape's bounding-box centre and the
        /// measured centre of the same object.
        /// </summary>
        static XYZ FrameOffset(Document doc, Side side, Dictionary<string, Element> shapes)
        {
            var dx = new List<double>(); var dy = new List<double>(); var dz = new List<double>();
            void Add(string guid, double[] c)
            {
                if (guid == null || c == null || !shapes.TryGetValue(guid, out Element e)) return;
                BoundingBoxXYZ b = e.get_BoundingBox(null);
                if (b == null) return;
                XYZ mid = (b.Min + b.Max) / 2;
                dx.Add(mid.X - c[0] * Ft);
                dy.Add(mid.Y - c[1] * Ft);
                dz.Add(mid.Z - c[2] * Ft);
            }
            foreach (var m in side.Members ?? new List<Member>()) Add(m.Guid, m.Center);
            foreach (var p in side.Plates ?? new List<Plate>()) Add(p.Guid, p.Center);
            // With no GUID matches and no bounding boxes, the measured coordinates are used
            // unshifted.
            if (dx.Count == 0) return XYZ.Zero;

            // The median is used rather than the mean so that a few shapes whose box centre does
            // not match the measured centre do not drag the offset. For example, dx = [10.0, 10.1,
            // 52.0] gives 10.1.
            return new XYZ(Median(dx), Median(dy), Median(dz));
        }

        static double Median(List<double> values)
        {
            // Sorts the caller's list in place. An empty list would index out of range, and
            // FrameOffset returns early before that can happen.
            values.Sort();
            int n = values.Count;
            // With an even count it returns the mean of the two middle values, so [1,3,5,7] gives
            // 4.
            return n % 2 == 1 ? values[n / 2] : 0.5 * (values[n / 2 - 1] + values[n / 2]);
        }

        // ------------------------------------------------ one native family per section

        static double D(Member m, string k)
        {
            // A missing or non-numeric dimension reads as 0.
            if (m.Profile.TryGetValue(k, out JsonElement v) && v.ValueKind == JsonValueKind.Number) return v.GetDouble();
            return 0;
        }
        static string Kind(Member m)
        {
            // Without a "kind" entry the section is treated as RECT, which falls to the default
            // width x depth branch.
            return m.Profile.TryGetValue("kind", out JsonElement v) ? v.GetString() : "RECT";
        }

        /// <summary>One family type per measured section: role + imported section label + profile
        /// kind and exact dimensions. A design section name identifies a shape but does not prove
        /// its dimensions; truncating millimetres could also merge distinct profiles.</summary>
        static string FamilyKey(Member m, bool column)
        {
            string kind = Kind(m);
            Func<string, string> mm = k =>
            {
                // Dimensions are kept to a tenth of a millimetre, so 0.2035 m becomes "203.5" and
                // 0.2 m becomes "200". Near-identical sections therefore still get distinct keys.
                double d = Math.Round(D(m, k) * 1000.0, 1);
                return d.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            };
            string dims;
            switch (kind)
            {
                case "I": case "U": dims = mm("depth") + "x" + mm("width") + "x" + mm("web") + "x" + mm("flange"); break;
                case "L": dims = mm("depth") + "x" + mm("width") + "x" + mm("thickness"); break;
                case "CHS": dims = mm("diameter") + "x" + mm("wall"); break;
                case "ROUND": dims = mm("diameter"); break;
                case "RHS": dims = mm("width") + "x" + mm("depth") + "x" + mm("wall"); break;
                default: dims = mm("width") + "x" + mm("depth"); break;
            }
            string section = string.IsNullOrWhiteSpace(m.Section) ? kind : m.Section.Trim();
            string name = Edition.TypePrefix + (column ? " Column " : " Framing ") + section + " [" + kind + " " + dims + "]";
            // The name is also the temporary .rfa file name, so characters not allowed in file or
            // family names are replaced. Brackets become parentheses, for example "<TypePrefix> Framing
            // HEA200 (I 190x200x6.5x10)".
            foreach (char c in "\\/:*?\"<>|{}[];") name = name.Replace(c, c == '[' ? '(' : c == ']' ? ')' : '_');
            return name;
        }

        static FamilySymbol FindSymbol(Document doc, string familyName)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .FirstOrDefault(s => s.Family != null && s.Family.Name == familyName);
        }

        static string Template(Autodesk.Revit.ApplicationServices.Application app, bool column)
        {
            string[] names = column
                ? new[] { "Metric Structural Column.rft", "Structural Column.rft" }
                : new[] { "Metric Structural Framing - Beams and Braces.rft", "Structural Framing - Beams and Braces.rft" };
            var dirs = new List<string>();
            if (!string.IsNullOrEmpty(app.FamilyTemplatePath)) dirs.Add(app.FamilyTemplatePath);
            string shared = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            dirs.Add(Path.Combine(shared, "Autodesk", "RVT " + app.VersionNumber, "Family Templates"));
            foreach (string d in dirs)
            {
                if (!Directory.Exists(d)) continue;
                foreach (string n in names)
                {
                    string p = Path.Combine(d, n);
                    if (File.Exists(p)) return p;
                    string hit = Directory.EnumerateFiles(d, n, SearchOption.AllDirectories).FirstOrDefault();
                    if (hit != null) return hit;
                }
            }
            // The template is searched in the configured template folder, then in the shared
            // Family Templates folder for this Revit version. The metric name is tried first, and
            // any subfolder is searched. Throwing here makes the section count as failed.
            throw new InvalidOperationException("Revit's " + names[0] + " family template was not found.");
        }

        /// <summary>Build a family whose geometry IS the measured section, load it, and rename
        /// the family and its symbol. The new-family document is closed either way.</summary>
        static FamilySymbol MakeFamily(Autodesk.Revit.ApplicationServices.Application app, Document project, Member m, string familyName, bool column)
        {
            Document fam = app.NewFamilyDocument(Template(app, column));
            try
            {
                using (Transaction t = new Transaction(fam, "SIMS 3D section"))
                {
                    t.Start();
                    // strip the template's sample solid, whatever it is made of
                    var existing = new FilteredElementCollector(fam).OfClass(typeof(GenericForm)).ToElementIds();
                    if (existing.Count > 0) fam.Delete(existing);

                    var loops = ProfileLoops(m);
                    if (column) BuildColumn(fam, loops);
                    else BuildFraming(fam, loops);
                    t.Commit();
                }
                // saved under the family's name in the temp folder, then loaded into the project
                string path = Path.Combine(Path.GetTempPath(), familyName + ".rfa");
                try { fam.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true }); } catch { }
                // LoadFamily needs the project outside any open transaction, which is why families
                // are built before the project transaction starts.
                Family loaded = fam.LoadFamily(project);
                // fam is cleared after closing, so the finally block does not close it a second
                // time.
                fam.Close(false); fam = null;
                try { File.Delete(path); } catch { }
                if (loaded == null) return null;

                using (Transaction t2 = new Transaction(project, "SIMS 3D family name"))
                {
                    t2.Start();
                    try { loaded.Name = familyName; } catch { }
                    FamilySymbol fs = loaded.GetFamilySymbolIds()
                        .Select(id => project.GetElement(id)).OfType<FamilySymbol>().FirstOrDefault();
                    if (fs != null)
                    {
                        // The symbol takes the design section name and the family takes the full
                        // key, so two families can hold symbols with the same name.
                        try { fs.Name = string.IsNullOrWhiteSpace(m.Section) ? familyName : m.Section.Trim(); } catch { }
                        if (!fs.IsActive) fs.Activate();
                    }
                    t2.Commit();
                    return fs;
                }
            }
            finally
            {
                if (fam != null)
                {
                    try { fam.Close(false); } catch { }
                }
            }
        }

        // the section's outline in the member's own frame, metres:

        struct XY { public double U, V; public XY(double u, double v) { U = u; V = v; } }

        static List<List<XY>> ProfileLoops(Member m)
        {
            string kind = Kind(m);
            var loops = new List<List<XY>>();
            switch (kind)
            {
                case "I":
                {
                    // Web and flange thicknesses are floored at 2 mm so a missing value still
                    // gives a closed, non-degenerate outline. For example, depth 0.2 and width 0.1
                    // give R=0.1 and W=0.05.
                    double d = D(m, "depth"), w = D(m, "width"), t = Math.Max(D(m, "web"), 0.002), f = Math.Max(D(m, "flange"), 0.002);
                    double R = d / 2, W = w / 2, wh = t / 2;
                    loops.Add(new List<XY> {
                        new XY(-W,-R), new XY(W,-R), new XY(W,-R+f), new XY(wh,-R+f), new XY(wh,R-f),
                        new XY(W,R-f), new XY(W,R), new XY(-W,R), new XY(-W,R-f), new XY(-wh,R-f),
                        new XY(-wh,-R+f), new XY(-W,-R+f)});
                    break;
                }
                case "U":
                {
                    double d = D(m, "depth"), w = D(m, "width"), t = Math.Max(D(m, "web"), 0.002), f = Math.Max(D(m, "flange"), 0.002);
                    double R = d / 2, W = w / 2;
                    // The web sits on the -W side, so the channel opens towards +u.
                    loops.Add(new List<XY> {
                        new XY(-W,-R), new XY(W,-R), new XY(W,-R+f), new XY(-W+t,-R+f), new XY(-W+t,R-f),
                        new XY(W,R-f), new XY(W,R), new XY(-W,R)});
                    break;
                }
                case "L":
                {
                    double d = D(m, "depth"), w = D(m, "width"), t = Math.Max(D(m, "thickness"), 0.002);
                    double R = d / 2, W = w / 2;
                    // One leg runs along the bottom edge and the other up the -W side.
                    loops.Add(new List<XY> {
                        new XY(-W,-R), new XY(W,-R), new XY(W,-R+t), new XY(-W+t,-R+t), new XY(-W+t,R), new XY(-W,R)});
                    break;
                }
                case "CHS":
                case "ROUND":
                {
                    double r = D(m, "diameter") / 2;
                    loops.Add(Circle(r));
                    double wall = D(m, "wall");
                    // The bore is added only when the wall is between 0.5 mm and 95% of the
                    // radius. Otherwise the section is modelled solid.
                    if (kind == "CHS" && wall > 0.0005 && wall < r * 0.95) loops.Add(Circle(r - wall));
                    break;
                }
                case "RHS":
                {
                    double u = D(m, "width") / 2, v = D(m, "depth") / 2, wall = D(m, "wall");
                    loops.Add(Rect(u, v));
                    if (wall > 0.0005 && wall < Math.Min(u, v) * 0.95) loops.Add(Rect(u - wall, v - wall));
                    break;
                }
                default:
                    loops.Add(Rect(Math.Max(D(m, "width"), 0.002) / 2, Math.Max(D(m, "depth"), 0.002) / 2));
                    break;
            }
            return loops;
        }
        static List<XY> Rect(double u, double v)
        {
            return new List<XY> { new XY(-u, -v), new XY(u, -v), new XY(u, v), new XY(-u, v) };
        }
        static List<XY> Circle(double r)
        {
            // sentinel loop: resolved in ToCurves by building arcs of this loop (radius in .V)
            return new List<XY> { new XY(double.NaN, r) };
        }

        static CurveArrArray ToCurves(List<List<XY>> loops, Func<double, double, XYZ> map, XYZ planeNormal)
        {
            var curveLoops = new CurveArrArray();
            foreach (var loop in loops)
            {
                var ca = new CurveArray();
                // The map turns the loop's metres into family feet, so the radius is converted
                // here as well.
                if (loop.Count == 1 && double.IsNaN(loop[0].U))
                {
                    double r = loop[0].V;
                    XYZ c = map(0, 0);
                    XYZ xAxis = (map(r, 0) - c).Normalize();
                    XYZ yAxis = (map(0, r) - c).Normalize();
                    // The circle is appended as two half arcs meeting end to end, forming one
                    // closed loop.
                    ca.Append(Arc.Create(c, r * Ft, 0, Math.PI, xAxis, yAxis));
                    ca.Append(Arc.Create(c, r * Ft, Math.PI, 2 * Math.PI, xAxis, yAxis));
                }
                else
                {
                    for (int i = 0; i < loop.Count; i++)
                    {
                        XY p = loop[i], q = loop[(i + 1) % loop.Count];
                        ca.Append(Line.CreateBound(map(p.U, p.V), map(q.U, q.V)));
                    }
                }
                curveLoops.Append(ca);
            }
            return curveLoops;
        }

        static void BuildFraming(Document fam, List<List<XY>> loops)
        {
            ReferencePlane left = RefPlane(fam, "Member Left"), right = RefPlane(fam, "Member Right");
            if (left == null || right == null) throw new InvalidOperationException("the framing template has no Member Left/Right reference planes");
            double x0 = left.GetPlane().Origin.X, x1 = right.GetPlane().Origin.X;
            // The section is sketched on the Member Left plane and extruded along +X to Member
            // Right. u maps to Y and v to Z, so the profile depth is vertical.
            Plane plane = Plane.CreateByNormalAndOrigin(XYZ.BasisX, new XYZ(x0, 0, 0));
            SketchPlane sp = SketchPlane.Create(fam, plane);
            var curves = ToCurves(loops, (u, v) => new XYZ(x0, u * Ft, v * Ft), XYZ.BasisX);
            Extrusion ex = fam.FamilyCreate.NewExtrusion(true, curves, sp, x1 - x0);
            fam.Regenerate();
            View view = SideView(fam, XYZ.BasisX);
            LockEnds(fam, view, ex, XYZ.BasisX, left, right);
        }

        static void BuildColumn(Document fam, List<List<XY>> loops)
        {
            Level low = FamilyLevel(fam, "Lower Ref. Level"), up = FamilyLevel(fam, "Upper Ref. Level");
            if (low == null || up == null) throw new InvalidOperationException("the column template has no Lower/Upper Ref. Level");
            double z0 = low.Elevation, z1 = up.Elevation;
            // The section is sketched at the lower level and extruded up to the upper level, with
            // u on X and v on Y.
            Plane plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, z0));
            SketchPlane sp = SketchPlane.Create(fam, plane);
            var curves = ToCurves(loops, (u, v) => new XYZ(u * Ft, v * Ft, z0), XYZ.BasisZ);
            Extrusion ex = fam.FamilyCreate.NewExtrusion(true, curves, sp, z1 - z0);
            fam.Regenerate();
            View view = SideView(fam, XYZ.BasisZ);
            LockEnds(fam, view, ex, XYZ.BasisZ, low, up);
        }

        static ReferencePlane RefPlane(Document fam, string name)
        {
            return new FilteredElementCollector(fam).OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>()
                .FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        }
        static Level FamilyLevel(Document fam, string name)
        {
            var ls = new FilteredElementCollector(fam).OfClass(typeof(Level)).Cast<Level>().ToList();
            Level l = ls.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (l == null)
            {
                // the template's family may rename the levels; fall back to low/high by elevation
                l = name.StartsWith("Lower") ? ls.OrderBy(x => x.Elevation).FirstOrDefault() : ls.OrderBy(x => x.Elevation).LastOrDefault();
            }
            return l;
        }

        static View SideView(Document fam, XYZ axis)
        {
            foreach (View v in new FilteredElementCollector(fam).OfClass(typeof(View)).Cast<View>())
            {
                if (v.IsTemplate || v.ViewType == ViewType.ThreeD) continue;
                if (v.ViewType != ViewType.Elevation && v.ViewType != ViewType.FloorPlan && v.ViewType != ViewType.Section) continue;
                // The view must look across the member axis, so both end references and both end
                // faces appear as edges to align.
                if (Math.Abs(v.ViewDirection.DotProduct(axis)) < 1e-6) return v;
            }
            throw new InvalidOperationException("no family view to lock the section ends in");
        }

        /// <summary>Lock the two ends of the solid to the family's two references along
        /// the member axis, so the section follows the member's length.</summary>
        static void LockEnds(Document fam, View view, Extrusion ex, XYZ axis, Element startRef, Element endRef)
        {
            // ComputeReferences is needed for the end faces to carry references that an alignment
            // can lock to.
            Options opt = new Options { ComputeReferences = true, View = view, IncludeNonVisibleObjects = true };
            PlanarFace fromFace = null, toFace = null;
            foreach (GeometryObject go in ex.get_Geometry(opt))
            {
                if (!(go is Solid s)) continue;
                foreach (Face f in s.Faces)
                {
                    if (!(f is PlanarFace pf)) continue;
                    double d = pf.FaceNormal.DotProduct(axis);
                    // a face whose outward normal runs against the axis is the START end
                    if (d < -0.999) fromFace = pf; else if (d > 0.999) toFace = pf;
                }
            }
            if (fromFace == null || toFace == null) throw new InvalidOperationException("the section's end faces were not found");
            // The locked alignments tie the solid's ends to the references, so the extrusion
            // stretches with the placed member's length.
            Dimension dim = fam.FamilyCreate.NewAlignment(view, RefOf(startRef), fromFace.Reference);
            dim.IsLocked = true;
            Dimension dim2 = fam.FamilyCreate.NewAlignment(view, RefOf(endRef), toFace.Reference);
            dim2.IsLocked = true;
        }
        static Reference RefOf(Element e)
        {
            if (e is ReferencePlane rp) return rp.GetReference();
            if (e is Level lv) return lv.GetPlaneReference();
            throw new InvalidOperationException("not a reference");
        }

        // ------------------------------------------------------ placement end-to-end

        /// <summary>The measured axis as XYZ, or null.</summary>
        static XYZ V(double[] v)
        {
            return v == null ? null : new XYZ(v[0], v[1], v[2]);
        }

        /// <summary>Turn a native member about its own line so that the drawn section axis
        /// (a beam's depth axis, a column's width axis) matches the measured one. The
        /// remaining angle is removed, not added twice.</summary>
        static void Orient(Document doc, FamilyInstance fi, XYZ a, XYZ b, XYZ wantDepth, XYZ wantWidth, bool column)
        {
            if (wantDepth == null || wantWidth == null) return;
            XYZ ax = (b - a).Normalize();
            Transform tf = fi.GetTotalTransform();
            // A framing family is sketched with the section's depth on the family Z axis, and a
            // column family with its width on X, so these are the instance axes that must match
            // the measured ones.
            XYZ cur = column ? tf.BasisX : tf.BasisZ;                     // the section axis as drawn
            XYZ want = column ? wantWidth : wantDepth;
            // project both off the member's own axis and find the signed turn between them
            XYZ pc = cur - ax * cur.DotProduct(ax);
            XYZ pw = want - ax * want.DotProduct(ax);
            if (pc.GetLength() < 1e-6 || pw.GetLength() < 1e-6) return;   // along the axis: no turn to make
            pc = pc.Normalize(); pw = pw.Normalize();
            // The sign of the turn comes from the member axis, so positive means counter-clockwise
            // looking from b back towards a. For example, drawn pc=(0,0,1), wanted pw=(0,1,0) and
            // axis (1,0,0) give a cross product of (-1,0,0) and a dot product of 0, so theta is
            // -π/2.
            double theta = Math.Atan2(ax.DotProduct(pc.CrossProduct(pw)), pc.DotProduct(pw));
            // Turns under 1e-4 rad (about 0.006°) are left alone, which avoids a regenerate for
            // noise.
            if (Math.Abs(theta) < 1e-4) return;
            if (!column)
            {
                // beam/brace: turned by its own rotation parameter where it can be set
                Parameter orient = fi.get_Parameter(BuiltInParameter.INSTANCE_ROTATION_PARAM);
                if (orient != null && !orient.IsReadOnly)
                {
                    // The parameter already holds the present rotation and theta is measured from
                    // the geometry as drawn now, so theta is added to the current value rather
                    // than replacing it.
                    orient.Set(orient.AsDouble() + theta);
                    doc.Regenerate();
                    return;
                }
            }
            // otherwise the member's own line is the pivot
            ElementTransformUtils.RotateElement(doc, fi.Id, Line.CreateBound(a, b), theta);
        }

        // ---------------------------------------------------------- levels & floors

        /// <summary>The highest project level at or below the given elevation, else the lowest.</summary>
        static Level LevelBelow(List<Level> levels, double z)
        {
            Level best = null;
            // A level within 1e-6 ft above z still counts as below. For example, with levels at 0
            // and 9.84 ft, z = 9.0 ft picks 0, and a z under every level falls back to the lowest.
            foreach (Level l in levels) if (l.Elevation <= z + 1e-6) best = l;
            return best ?? levels[0];
        }

        /// <summary>An outline loop in model feet at the panel's own top height.</summary>
        static CurveLoop Loop(List<double[]> pts, Func<double[], XYZ> P)
        {
            var loop = new CurveLoop();
            var v = pts.Select(P).ToList();
            // Every vertex is forced to the first vertex's height, so the loop stays planar even
            // when measured points scatter in Z.
            double z = v[0].Z;                    // the panel is flat: use its first vertex's height
            for (int i = 0; i < v.Count; i++)
            {
                XYZ p1 = new XYZ(v[i].X, v[i].Y, z);
                XYZ p2 = new XYZ(v[(i + 1) % v.Count].X, v[(i + 1) % v.Count].Y, z);
                // Edges shorter than 1e-4 ft are dropped, since Line.CreateBound refuses them.
                // This includes the closing edge when an outline repeats its first point at the
                // end.
                if (p1.DistanceTo(p2) > 1e-4) loop.Append(Line.CreateBound(p1, p2));
            }
            return loop;
        }

        /// <summary>A Plate or Grating floor type of the measured thickness (at least 5 mm),
        /// duplicated from the default floor type and reduced to one structural layer.</summary>
        static ElementId FloorType(Document doc, Dictionary<int, ElementId> cache, double thickness, bool grating)
        {
            // Thickness is floored at 5 mm and rounded to whole millimetres, so 0.0123 m gives 12
            // mm.
            int mm = (int)Math.Round(Math.Max(thickness, 0.005) * 1000.0);
            // A grating is keyed negative so that Plate 8 mm and Grating 8 mm get separate types.
            int key = grating ? -mm : mm;
            if (cache.TryGetValue(key, out ElementId got)) return got;
            string name = Edition.TypePrefix + " " + (grating ? "Grating " : "Plate ") + mm + " mm";
            FloorType ft = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>().FirstOrDefault(t => t.Name == name);
            double feet = mm / 1000.0 * Ft;
            if (ft == null)
            {
                FloorType basis = doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.FloorType)) as FloorType
                                  ?? new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>().First(t => !t.IsFoundationSlab);
                ft = basis.Duplicate(name) as FloorType;
            }
            var cs = ft.GetCompoundStructure();
            // The structure is rewritten only when it differs from the target by more than 0.1 mm,
            // so a type reused from an earlier run is left as it is.
            if (cs == null || Math.Abs(cs.GetWidth() - feet) > 0.1 / 304.8)
            {
                try { ft.SetCompoundStructure(OneLayer(ft, feet)); }
                catch
                {
                    // a type that could not be given the measured thickness is NOT one to keep:
                    // the plate then stays as its IFC element (failed + reported)
                    try { doc.Delete(ft.Id); } catch { }
                    throw;
                }
            }
            cache[key] = ft.Id;
            return ft.Id;
        }

        /// <summary>The type's floor structure reduced to one layer of the measured thickness.</summary>
        static CompoundStructure OneLayer(FloorType type, double width)
        {
            var layer = new CompoundStructureLayer(width, MaterialFunctionAssignment.Structure, ElementId.InvalidElementId);
            CompoundStructure cs = type.GetCompoundStructure();
            // A type with no structure gets a fresh single layer without end caps.
            if (cs == null) { cs = CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, width, ElementId.InvalidElementId); cs.EndCap = EndCapCondition.NoEndCap; return cs; }
            cs.SetLayers(new List<CompoundStructureLayer> { layer });
            cs.SetNumberOfShellLayers(ShellLayerType.Interior, 0);
            cs.SetNumberOfShellLayers(ShellLayerType.Exterior, 0);
            // The structural layer is the only layer, at index 0.
            cs.StructuralMaterialIndex = 0;
            return cs;
        }

        /// <summary>A guard-rail type whose top rail height is the measured rail height (metres),
        /// with the template's sample balusters, posts, extra rails and handrails removed.</summary>
        static ElementId RailingType(Document doc, Dictionary<int, ElementId> cache, double height)
        {
            // Types are keyed by height rounded to whole millimetres, so 1.1004 m and 1.1 m share
            // the "1100 mm" type.
            int mm = (int)Math.Round(height * 1000.0);
            if (cache.TryGetValue(mm, out ElementId got)) return got;
            ElementId basisId = doc.GetDefaultElementTypeId(ElementTypeGroup.RailingType);
            RailingType basis = doc.GetElement(basisId) as RailingType
                                ?? new FilteredElementCollector(doc).OfClass(typeof(RailingType))
                                      .Cast<RailingType>().FirstOrDefault();
            if (basis == null) return ElementId.InvalidElementId;     // a project without a railing type
            string name = Edition.TypePrefix + " Guard rail " + mm + " mm";
            RailingType rt = new FilteredElementCollector(doc).OfClass(typeof(RailingType)).Cast<RailingType>()
                                 .FirstOrDefault(t => t.Name == name)
                             ?? basis.Duplicate(name) as RailingType;
            // the scan's rail height
            try { rt.TopRailHeight = mm / 1000.0 * Ft; } catch { }
            // This runs on a type found by name as well as on a new one, once per height in each
            // run thanks to the cache.
            OnlyTopRail(doc, rt);
            cache[mm] = rt.Id;
            return rt.Id;
        }

        /// <summary>Strip the template rail's sample hardware, down to the ONE measured rail:
        /// the baluster pattern is reduced to one empty member with no excess-length fill, the
        /// start/end/corner posts are emptied, per-tread placement is switched off, the extra
        /// non-continuous rails are removed and both handrails are detached. Each step is
        /// tried on its own, so one refused setting does not stop the others.</summary>
        static void OnlyTopRail(Document doc, RailingType t)
        {
            BalusterPlacement placement = null;
            try { placement = t.BalusterPlacement; } catch { }

            // the baluster pattern's members are removed last-first; the pattern always keeps
            // at least one member, so that one is emptied instead
            BalusterPattern bal = null;
            try { bal = placement?.BalusterPattern; } catch { }
            if (bal != null)
            {
                // Members are removed from the end down so the lower indices stay valid while
                // removing.
                try { for (int i = bal.GetBalusterCount() - 1; i >= 1; i--) bal.RemoveBaluster(i); } catch { }
                // the last positional member cannot be removed; empty its assignment instead
                try { if (bal.GetBalusterCount() > 0) None(bal.GetBaluster(0)); } catch { }
                // and the baluster that fills whatever length the pattern cannot tile
                try { bal.ExcessLengthFillBalusterId = ElementId.InvalidElementId; } catch { }
            }

            PostPattern pp = null;
            try { pp = placement?.PostPattern; } catch { }
            if (pp != null)
            {
                try { None(pp.StartPost); } catch { }
                try { None(pp.EndPost); } catch { }
                try { None(pp.CornerPost); } catch { }
            }

            try { if (placement != null) placement.UseBalusterPerTreadOnStairs = false; } catch { }

            // the extra rail lines
            try
            {
                var nc = t.RailStructure;
                if (nc != null)
                    for (int i = nc.GetNonContinuousRailCount() - 1; i >= 0; i--)
                        nc.RemoveNonContinuousRail(i);
            }
            catch { }

            // and the template's handrails are detached: this rail is a complete measured
            // profile, so a hosted handrail would add a second rail
            try { t.PrimaryHandrailType = ElementId.InvalidElementId; } catch { }
            try { t.SecondaryHandrailType = ElementId.InvalidElementId; } catch { }
        }

        /// <summary>Empty a baluster or post assignment.</summary>
        static void None(BalusterInfo info)
        {
            if (info != null) info.BalusterFamilyId = ElementId.InvalidElementId;
        }

        /// <summary>The scan's own modelled parts of a railing - each POST a circular
        /// cylinder down its real length, each RAIL a rectangular flat bar - as one shape
        /// in the railing category, with no IFC ids.</summary>
        static void RailPartsShape(Document doc, Rail r, Func<double[], XYZ> P)
        {
            if (r.Parts == null || r.Parts.Count == 0) return;
            var solids = new List<GeometryObject>();
            foreach (var part in r.Parts)
            {
                if (part.A == null || part.B == null) continue;
                XYZ a = P(part.A), b = P(part.B);
                XYZ axis = (b - a);
                double L = axis.GetLength();
                if (L < 1.0 / 304.8) continue;          // under 1 mm: nothing to model
                XYZ zax = axis / L;
                // The helper axis is BasisZ unless the part is close to vertical (|z| ≥ 0.9), in
                // which case BasisX is used. This keeps the cross product away from zero.
                XYZ xax = (Math.Abs(zax.Z) < 0.9) ? XYZ.BasisZ.CrossProduct(zax).Normalize()
                                                    : XYZ.BasisX.CrossProduct(zax).Normalize();
                XYZ yax = zax.CrossProduct(xax);
                var prof = new CurveLoop();
                if (part.Profile == "rect")
                {
                    // A rail without a height is modelled as a square bar of its width.
                    double w = part.Width * Ft / 2, h = (part.Height > 0 ? part.Height : part.Width) * Ft / 2;
                    if (w <= 0 || h <= 0) continue;
                    // The profile is centred on the part's start point and extruded the full
                    // length along the part.
                    XYZ[] c = { a - xax * w - yax * h, a + xax * w - yax * h, a + xax * w + yax * h, a - xax * w + yax * h };
                    for (int i = 0; i < 4; i++) prof.Append(Line.CreateBound(c[i], c[(i + 1) % 4]));
                }
                else
                {
                    double rad = part.Radius * Ft;
                    if (rad <= 0) continue;
                    Plane pl = Plane.CreateByOriginAndBasis(a, xax, yax);
                    prof.Append(Arc.Create(pl, rad, 0, Math.PI));
                    prof.Append(Arc.Create(pl, rad, Math.PI, 2 * Math.PI));
                }
                // A part whose solid cannot be made is skipped, and the rest are kept.
                try { solids.Add(GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { prof }, zax, L)); }
                catch { }
            }
            if (solids.Count == 0) return;
            var cat = new ElementId(BuiltInCategory.OST_StairsRailing);
            // Falls back to Generic Model when this category is not accepted for a DirectShape.
            if (!DirectShape.IsValidCategoryId(cat, doc)) cat = new ElementId(BuiltInCategory.OST_GenericModel);
            DirectShape ds = DirectShape.CreateElement(doc, cat);
            ds.SetShape(solids);
            ds.Name = (r.Name ?? "Railing") + " - measured posts and rails";
            Parameter comments = ds.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            if (comments != null && !comments.IsReadOnly)
                comments.Set("SIMS 3D: measured parts of " + (r.Tag ?? r.Guid ?? "railing"));
        }

        // ---------------------------------------------------------------- helpers

        static void Set(Element e, BuiltInParameter bip, int v)
        {
            Parameter p = e.get_Parameter(bip);
            // A parameter that is missing or read-only is skipped silently, so the element is
            // still created.
            if (p != null && !p.IsReadOnly) p.Set(v);
        }
        static void Set(Element e, BuiltInParameter bip, double v)
        {
            Parameter p = e.get_Parameter(bip);
            if (p != null && !p.IsReadOnly) p.Set(v);
        }
        static void Tag(Element e, string guid, string tag, string name)
        {
            try
            {
                // The scan GUID is copied onto the native element, so it can still be traced to
                // its IFC object after the shape is gone.
                Parameter gp = e.get_Parameter(BuiltInParameter.IFC_GUID) ?? e.LookupParameter("IfcGUID");
                if (gp != null && !gp.IsReadOnly && !string.IsNullOrEmpty(guid)) gp.Set(guid);
            }
            catch { }
            try
            {
                Parameter mark = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                if (mark != null && !mark.IsReadOnly && !string.IsNullOrEmpty(tag)) mark.Set(tag);
                Parameter comments = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (comments != null && !comments.IsReadOnly && !string.IsNullOrEmpty(name)) comments.Set("SIMS 3D: " + name);
            }
            catch { }
        }
        static void Note(Result r, string what, Exception ex)
        {
            // Per-element notes are capped at 20. Notes added directly elsewhere are not counted
            // against the cap.
            if (r.Notes.Count < 20) r.Notes.Add(what + ": " + ex.Message);
        }

        // ------------------------------------------------------------ sidecar data

        sealed class Side
        {
            public List<Member> Members { get; set; }
            public List<Plate> Plates { get; set; }
            public List<Rail> Railings { get; set; }
        }

        sealed class Member
        {
            public string Guid { get; set; }
            public string Tag { get; set; }
            public string Name { get; set; }
            public string Role { get; set; }
            public string Section { get; set; }
            public double[] Start { get; set; }
            public double[] End { get; set; }
            public double[] Xdir { get; set; }
            public double[] Ydir { get; set; }
            public double[] Center { get; set; }
            public Dictionary<string, JsonElement> Profile { get; set; }
        }

        sealed class Plate
        {
            public string Guid { get; set; }
            public string Tag { get; set; }
            public string Name { get; set; }
            public bool Grating { get; set; }
            public List<double[]> Outline { get; set; }
            public List<List<double[]>> Holes { get; set; }
            public double Thickness { get; set; }
            public double Top { get; set; }
            public double[] Center { get; set; }
        }

        sealed class Rail
        {
            public string Guid { get; set; }
            public string Tag { get; set; }
            public string Name { get; set; }
            public List<double[]> Path { get; set; }
            public double Height { get; set; }
            public List<RailPart> Parts { get; set; }
        }

        sealed class RailPart
        {
            public string Kind { get; set; }
            public string Profile { get; set; }
            public double[] A { get; set; }
            public double[] B { get; set; }
            public double Radius { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
        }

        /// <summary>
        /// Lets the transaction commit past the failures it meets: every warning is dismissed,
        /// and an error whose failing elements may be deleted is resolved by deleting them; the
        /// deleted elements, their categories and the failure descriptions are recorded for the report.
        /// </summary>
        sealed class KeepGoing : IFailuresPreprocessor
        {
            public readonly HashSet<ElementId> Deleted = new HashSet<ElementId>();
            public readonly HashSet<string> Reasons = new HashSet<string>();
            public readonly List<ElementId> DeletedCategories = new List<ElementId>();

            public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
            {
                bool acted = false;
                foreach (FailureMessageAccessor f in fa.GetFailureMessages())
                {
                    // All warnings are dismissed, so none of them can stop the commit.
                    if (f.GetSeverity() == FailureSeverity.Warning) { fa.DeleteWarning(f); continue; }
                    if (f.GetSeverity() != FailureSeverity.Error) continue;
                    // Ids already deleted in an earlier pass of this preprocessor are skipped, so
                    // the same element is never deleted twice.
                    var elems = f.GetFailingElementIds().Where(id => !Deleted.Contains(id)).ToList();
                    if (elems.Count == 0) continue;
                    if (fa.IsElementsDeletionPermitted(elems))
                    {
                        // Reasons is a set, so a repeated description is reported once.
                        Reasons.Add(f.GetDescriptionText());
                        DeletedCategories.AddRange(elems.Select(id => fa.GetDocument().GetElement(id)?.Category?.Id));
                        fa.DeleteElements(elems);
                        foreach (ElementId id in elems) Deleted.Add(id);
                        acted = true;
                    }
                }
                // ProceedWithCommit makes Revit re-run the failure check after the deletions.
                // Continue leaves any remaining errors to Revit's default handling, which is where
                // Commit can return something other than Committed.
                return acted ? FailureProcessingResult.ProceedWithCommit : FailureProcessingResult.Continue;
            }
        }
    }
}
