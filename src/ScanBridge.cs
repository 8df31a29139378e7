using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace ScanBridge
{
    /// <summary>
    /// The standalone half of the SIMS 3D link: loaded into a running Revit session, it keeps the app's local
    /// bridge connection and opens the current scan job as a model when the desktop asks.
    /// Ribbon: SIMS 3D > Scan > Open scan model, Bridge status.
    /// </summary>
    public class BridgeApp : IExternalApplication
    {
        private const string TabName = "SIMS 3D";

        /// <summary>
        /// ShowBridgeStatus reads the bridge through this; it is null after shutdown.
        /// </summary>
        public static BridgeApp Current { get; private set; }
        public RevitBridgeClient Bridge { get { return _bridge; } }

        private RevitBridgeClient _bridge;
        private BridgeOpenHandler _handler;
        private ExternalEvent _externalEvent;

        public Result OnStartup(UIControlledApplication application)
        {
            Current = this;
            // A ribbon failure must not stop the bridge and external event from being set up.
            try { BuildRibbon(application); } catch (Exception) { /* ribbon is a convenience only */ }
            _handler = new BridgeOpenHandler();
            _externalEvent = ExternalEvent.Create(_handler);
            _bridge = new RevitBridgeClient(application.ControlledApplication.VersionNumber, delegate(BridgeRequest request, RevitBridgeClient client)
            {
                // Revit API calls are only valid inside the handler's Execute, so this callback
                // only queues the request and raises the event. Each request replaces Client, so
                // reports go to the client that sent the latest request.
                _handler.Client = client;
                _handler.Enqueue(request);
                _externalEvent.Raise();
            });
            _bridge.Start();
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // Each disposal is guarded on its own so a failure in one does not skip the other.
            try { if (_bridge != null) _bridge.Dispose(); } catch { }
            try { if (_externalEvent != null) _externalEvent.Dispose(); } catch { }
            _bridge = null;
            _externalEvent = null;
            Current = null;
            return Result.Succeeded;
        }

        private static void BuildRibbon(UIControlledApplication application)
        {
            // CreateRibbonTab throws when the tab already exists; that case is ignored.
            try { application.CreateRibbonTab(TabName); } catch { /* already exists */ }
            RibbonPanel panel = application.CreateRibbonPanel(TabName, "Scan");
            string dll = Assembly.GetExecutingAssembly().Location;

            PushButtonData open = new PushButtonData("Sims3DRevitOpenScan", "Open scan\nmodel",
                dll, typeof(OpenScanModel).FullName);
            open.ToolTip = "Open a SIMS 3D scan as a Revit project: the whole model, with native pipes, steel, decks and railings.";
            open.LongDescription = "Pick the job's .ifc (SIMS 3D keeps each job in "
                + "%LOCALAPPDATA%\\Sims3DRevit\\jobs). The job's pipes and native-structure files are taken from the same folder. "
                + "The same as Open in Revit in the SIMS 3D desktop.";

            PushButtonData status = new PushButtonData("Sims3DRevitBridgeStatus", "Bridge\nstatus",
                dll, typeof(ShowBridgeStatus).FullName);
            status.ToolTip = "Show whether the SIMS 3D desktop is connected to this Revit session.";

            panel.AddItem(open);
            panel.AddItem(status);
        }
    }

    /// <summary>
    /// Runs the desktop's requests on Revit's own thread, through an external event: opens the job's model, draws its pipes
    /// and native structure, shows the result in 3D and reports the outcome back to the desktop.
    /// </summary>
    public class BridgeOpenHandler : IExternalEventHandler
    {
        public RevitBridgeClient Client { get; set; }

        private readonly ConcurrentQueue<BridgeRequest> _queue = new ConcurrentQueue<BridgeRequest>();

        public void Enqueue(BridgeRequest request)
        {
            if (request != null) _queue.Enqueue(request);
        }

        public void Execute(UIApplication app)
        {
            BridgeRequest request;
            // One Raise can cover several requests queued before Revit got round to Execute, so
            // the whole queue is drained here.
            while (_queue.TryDequeue(out request))
            {
                ImportScanPipes.ImportOutcome outcome = Open(app, request);
                // The title is read after Open, so it names whichever document the request left
                // active, or null when there is none.
                string title = null;
                try
                {
                    var doc = app.ActiveUIDocument == null ? null : app.ActiveUIDocument.Document;
                    title = doc == null ? null : doc.Title;
                }
                catch { }
                // A failed report is swallowed so the remaining queued requests still run.
                try { if (Client != null) Client.Report(request, outcome, title); } catch { }
            }
        }

        public string GetName()
        {
            return "SIMS 3D scan import";
        }

        public static ImportScanPipes.ImportOutcome Open(UIApplication app, BridgeRequest request)
        {
            try
            {
                // The whole building goes in when the job has its IFC: open it as the session's project, with the job's
                // pipes and metal on top. Without one, the open project (or a new one) gets the pipes only.
                bool noIfc = string.IsNullOrEmpty(request.IfcPath) || !System.IO.File.Exists(request.IfcPath);
                string error = noIfc ? EnsureProject(app, request) : OpenIfcAsProject(app, request);
                // A failed open returns before anything is drawn.
                if (error != null) return ImportScanPipes.ImportOutcome.Fail(error);

                // A missing pipes file counts as success with no pipes, so the 3D view and native
                // structure steps still run.
                ImportScanPipes.ImportOutcome outcome = string.IsNullOrEmpty(request.PipesPath) || !System.IO.File.Exists(request.PipesPath)
                    ? ImportScanPipes.ImportOutcome.Success("No pipes to draw.", 0, 0)
                    : ImportScanPipes.Run(app, request.PipesPath);

                // A model the job draws no pipes into still gets its metal below.
                if (!noIfc && !outcome.Ok && outcome.Cancelled) outcome = ImportScanPipes.ImportOutcome.Success("No pipes to draw.", 0, 0);

                // IFC pipe shapes are deleted only when native pipes were actually drawn, so a job
                // without pipes keeps the IFC's own.
                if (!noIfc && outcome.Ok && outcome.Pipes > 0)
                {
                    // the IFC's own pipe shapes, now drawn again as native pipes
                    int removed = RemoveIfcPipeShapes(app.ActiveUIDocument.Document);
                    outcome.Message = "Opened the scan model from IFC. " + outcome.Message
                        + (removed > 0 ? $" ({removed} IFC pipe shapes replaced by native pipes.)" : "");
                }
                else if (!noIfc && outcome.Ok) outcome.Message = "Opened the scan model from IFC. " + outcome.Message;

                // the job's actual iron, as native Revit elements; a job with no native file just gets the iron IFC already gave it
                if (!noIfc && !string.IsNullOrEmpty(request.NativePath) && File.Exists(request.NativePath))
                {
                    try
                    {
                        NativeStructure.Result nat = NativeStructure.Run(app, app.ActiveUIDocument.Document, request.NativePath);
                        outcome.Message = outcome.Message + " " + nat.Summary();
                        // Notes go beside the native file with its extension changed, so "x.json"
                        // gives "x.native.log", replaced on every run.
                        if (nat.Notes.Count > 0) System.IO.File.WriteAllLines(System.IO.Path.ChangeExtension(request.NativePath, ".native.log"), nat.Notes);
                    }
                    catch (Exception ex) { outcome.Message = outcome.Message + " Native structure skipped: " + ex.Message; }
                }
                else if (noIfc && outcome.Ok) outcome.Message += " Pipes only: no IFC model came with this job.";

                // Show the building on the way back, so the promise "the model opens with the scan" holds without the user
                // spinning the view cube: a 3D view, framed on the model, scope boxes hidden. The frame is deferred to the
                // next idle pass, because the elements this import just created are still to be regenerated.
                if (outcome.Ok) ShowIn3D(app);
                return outcome;
            }
            catch (Exception ex) { return ImportScanPipes.ImportOutcome.Fail(ex.Message); }
        }

        /// <summary>
        /// Opens the job's own IFC as a Revit project, saved into the job folder under a fresh name (the source is never written), and
        /// makes it the active document. This is what "Open in Revit" means for a scanned building: the whole model, with pipes, steel,
        /// decks and railings against it, not a view of one or two of them.
        /// </summary>
        private static string OpenIfcAsProject(UIApplication app, BridgeRequest request)
        {
            string ifcPath = request.IfcPath;
            var options = new Autodesk.Revit.DB.IFC.IFCImportOptions { Intent = Autodesk.Revit.DB.IFC.IFCImportIntent.Parametric, Action = Autodesk.Revit.DB.IFC.IFCImportAction.Open };
            Document doc;
            try { doc = app.Application.OpenIFCDocument(ifcPath, options); }
            catch (Exception ex) { return "Revit could not open the IFC: " + ex.Message; }
            if (doc == null) return "Revit could not open the IFC.";

            // The stamp is to the second, and the file lands beside the IFC, which is never
            // overwritten.
            string target = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(ifcPath),
                System.IO.Path.GetFileNameWithoutExtension(ifcPath) + " "
                + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".rvt");
            // OpenIFCDocument returns a document that is not shown in the UI, while every later
            // step works through app.ActiveUIDocument. The IFC is therefore saved to a new .rvt
            // and reopened by path, so the activated project is the one the pipes and structure go
            // into.
            try { doc.SaveAs(target, new SaveAsOptions { OverwriteExistingFile = true }); }
            finally { doc.Close(false); }
            app.OpenAndActivateDocument(target);
            return null;
        }

        /// <summary>Frames the 3D view on the model once Revit has regenerated what the import wrote; best effort.</summary>
        private static void ZoomWhenIdle(Object sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
        {
            UIApplication app = sender as UIApplication;
            // Unhooking first makes this a one-shot handler, even if framing throws.
            if (app != null) app.Idling -= ZoomWhenIdle;
            _zoomHooked = false;
            try
            {
                var uidoc = app == null ? null : app.ActiveUIDocument;
                if (uidoc == null || _zoomView == null) return;
                Document doc = uidoc.Document;
                var view = doc.GetElement(_zoomView) as View;
                // Clearing the id stops a later idle pass from framing the view again.
                _zoomView = null;
                if (view == null) return;

                BoundingBoxXYZ box = ModelExtents(doc, view);
                foreach (var uiv in uidoc.GetOpenUIViews())
                {
                    if (uiv.ViewId != view.Id) continue;
                    if (box != null)
                    {
                        XYZ right = view.RightDirection, up = view.UpDirection, c = (box.Min + box.Max) * 0.5;
                        double minR = Double.MaxValue, maxR = Double.MinValue, minU = Double.MaxValue, maxU = Double.MinValue;
                        for (int i = 0; i < 8; i++)
                        {
                            // Bits 0, 1 and 2 of i pick Min or Max for X, Y and Z, giving all 8
                            // corners; i = 5 is (Max.X, Min.Y, Max.Z).
                            XYZ corner = new XYZ((i & 1) == 0 ? box.Min.X : box.Max.X, (i & 2) == 0 ? box.Min.Y : box.Max.Y, (i & 4) == 0 ? box.Min.Z : box.Max.Z) - c;
                            // Projecting each corner onto the view's right and up axes gives the
                            // box's on-screen extent, which the rectangle below spans.
                            double dr = corner.DotProduct(right), du = corner.DotProduct(up);
                            minR = Math.Min(minR, dr); maxR = Math.Max(maxR, dr); minU = Math.Min(minU, du); maxU = Math.Max(maxU, du);
                        }
                        uiv.ZoomAndCenterRectangle(c + right * minR + up * minU, c + right * maxR + up * maxU);
                    }
                    else uiv.ZoomToFit();
                }
            }
            catch { }
        }

        /// <summary>The padded bounding box of the model elements visible in the view, scope boxes left out; null if there are none, so the caller falls back to ZoomToFit.</summary>
        private static BoundingBoxXYZ ModelExtents(Document doc, View view)
        {
            double[] lo = { double.MaxValue, double.MaxValue, double.MaxValue }, hi = { double.MinValue, double.MinValue, double.MinValue };
            bool any = false;
            foreach (Element el in new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType())
            {
                if (!(el is DirectShape || el is FamilyInstance || el is Floor
                      || el is Autodesk.Revit.DB.Architecture.Railing || el is MEPCurve)) continue;
                Category cat = el.Category;
                // Scope boxes are skipped because one spans the whole model and would set the
                // frame on its own.
                if (cat == null || cat.CategoryType != CategoryType.Model || cat.Id.Value == (long)BuiltInCategory.OST_VolumeOfInterest) continue;
                BoundingBoxXYZ b = el.get_BoundingBox(view);
                if (b == null) continue;
                any = true;
                lo[0] = Math.Min(lo[0], b.Min.X); lo[1] = Math.Min(lo[1], b.Min.Y); lo[2] = Math.Min(lo[2], b.Min.Z);
                hi[0] = Math.Max(hi[0], b.Max.X); hi[1] = Math.Max(hi[1], b.Max.Y); hi[2] = Math.Max(hi[2], b.Max.Z);
            }
            if (!any) return null;
            // Every side is padded by 5% of the largest span; spans of 200, 80 and 30 ft give 10
            // ft on each side of every axis.
            double pad = 0.05 * Math.Max(hi[0] - lo[0], Math.Max(hi[1] - lo[1], hi[2] - lo[2]));
            return new BoundingBoxXYZ { Min = new XYZ(lo[0] - pad, lo[1] - pad, lo[2] - pad), Max = new XYZ(hi[0] + pad, hi[1] + pad, hi[2] + pad) };
        }

        private static void ShowIn3D(UIApplication app)
        {
            try
            {
                UIDocument uidoc = app.ActiveUIDocument;
                Document doc = uidoc.Document;

                View3D view = null;
                foreach (View3D v in new FilteredElementCollector(doc).OfClass(typeof(View3D)))
                {
                    if (v.IsTemplate || v.IsPerspective) continue;
                    // The first non-template, non-perspective 3D view is taken, but a view named
                    // "{3D}" wins wherever it appears.
                    if (view == null || v.Name == "{3D}") view = v;
                }
                if (view == null)
                {
                    ViewFamilyType fam = null;
                    foreach (ViewFamilyType t in new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)))
                    {
                        if (t.ViewFamily == ViewFamily.ThreeDimensional) { fam = t; break; }
                    }
                    // With no 3D view family type, the method returns without changing the active
                    // view or framing anything.
                    if (fam == null) return;
                    using (Transaction tx = new Transaction(doc, "SIMS 3D: 3D view"))
                    {
                        tx.Start();
                        view = View3D.CreateIsometric(doc, fam.Id);
                        tx.Commit();
                    }
                }
                // The job's scope box spans the whole model, so in a 3D view it reads as a second, enormous building enclosing the real
                // one: re-sizing it is meaningless, and a scope box isn't what an electrician (or anyone checking the pipes) is meant to see.
                try
                {
                    Category scopeBoxes = Category.GetCategory(doc, BuiltInCategory.OST_VolumeOfInterest);
                    // The checks keep this from opening a transaction when hiding is not allowed
                    // or is already in place.
                    if (scopeBoxes != null && view.CanCategoryBeHidden(scopeBoxes.Id) && !view.GetCategoryHidden(scopeBoxes.Id))
                        using (Transaction tx = new Transaction(doc, "SIMS 3D: hide scope boxes"))
                        { tx.Start(); view.SetCategoryHidden(scopeBoxes.Id, true); tx.Commit(); }
                }
                catch { }
                uidoc.ActiveView = view;

                // The pipes and structure are regenerated only after this pass, so the model extents are not
                // known yet. Frame the view on the model once it has regenerated, in the way "zoom to fit" would.
                _zoomView = view.Id;
                // The flag keeps the handler subscribed once; a second import before the idle pass
                // only replaces the view to frame.
                if (!_zoomHooked) { app.Idling += ZoomWhenIdle; _zoomHooked = true; }
            }
            catch { /* the view is a convenience, never a reason to fail the import */ }
        }

        /// <summary>
        /// These are static, so the pending frame is shared by every handler instance.
        /// </summary>
        private static ElementId _zoomView;
        private static bool _zoomHooked;

        /// <summary>Deletes the IFC's pipe and fitting shapes, which the native pipes just drawn replace; returns how many went.</summary>
        private static int RemoveIfcPipeShapes(Document doc)
        {
            var objects = new System.Collections.Generic.List<ElementId>();
            // Only DirectShapes in the pipe categories go, so native pipes and fittings drawn by
            // the import stay.
            foreach (BuiltInCategory category in new[] { BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting })
                foreach (Element e in new FilteredElementCollector(doc).OfCategory(category).OfClass(typeof(DirectShape)).WhereElementIsNotElementType())
                    objects.Add(e.Id);
            if (objects.Count == 0) return 0;
            using (Transaction tx = new Transaction(doc, "SIMS 3D: replace IFC pipe shapes"))
            {
                tx.Start(); doc.Delete(objects); tx.Commit();
            }
            return objects.Count;
        }

        private static string EnsureProject(UIApplication app, BridgeRequest request)
        {
            Document active = app.ActiveUIDocument == null ? null : app.ActiveUIDocument.Document;
            // A family document does not count as a project, so a new project is created instead.
            if (active != null && !active.IsFamilyDocument) return null;  // a project is already open; import alongside
            Autodesk.Revit.ApplicationServices.Application rvtApp = app.Application;
            string template = rvtApp.DefaultProjectTemplate;
            // The application's default template is used when it exists; otherwise a blank
            // imperial project.
            Document doc = !String.IsNullOrEmpty(template) && File.Exists(template)
                ? rvtApp.NewProjectDocument(template)
                : rvtApp.NewProjectDocument(UnitSystem.Imperial);
            if (doc == null) return "Revit could not create a new project.";

            // A null pipes path, or one with no folder part such as a bare file name, falls back
            // to the add-in's LocalApplicationData folder.
            string folder = Path.GetDirectoryName(request.PipesPath ?? "");
            if (String.IsNullOrEmpty(folder))
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sims3DRevit");
            Directory.CreateDirectory(folder);
            string stem = String.IsNullOrWhiteSpace(request.Name) ? (request.JobId ?? "scan") : request.Name;
            // Invalid characters are replaced before the name is used, so a job name cannot add
            // folders to the path.
            foreach (char bad in Path.GetInvalidFileNameChars()) stem = stem.Replace(bad, '_');
            // GetFileNameWithoutExtension drops anything after the last dot, so a name "Block A.2"
            // becomes "Block A". The stamp is to the second, so two saves in the same second share
            // a name and the second overwrites the first.
            string path = Path.Combine(folder, "SIMS3D " + Path.GetFileNameWithoutExtension(stem) + " " + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".rvt");
            doc.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true });
            doc.Close(false);
            app.OpenAndActivateDocument(path);
            return null;
        }
    }

    /// <summary>
    /// The command only shows a dialog and changes nothing in the model.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class ShowBridgeStatus : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            RevitBridgeClient bridge = BridgeApp.Current == null ? null : BridgeApp.Current.Bridge;
            string text;
            if (bridge == null) text = "The SIMS 3D bridge is not running in this Revit session.\r\n\r\nRestart Revit. If this persists,"
                + " reinstall the add-in from the SIMS 3D desktop app.";
            else if (bridge.Connected) text = "Connected to the SIMS 3D desktop.\r\n\r\nPipe: " + RevitBridgeClient.PipeNameForUser()
                + "\r\nAdd-in: " + RevitBridgeClient.AddinVersion + "\r\nCompleted jobs can be sent from the desktop with Open in Revit.";
            else text = "Waiting for the SIMS 3D desktop.\r\n\r\nPipe: " + RevitBridgeClient.PipeNameForUser() + "\r\nAdd-in: " + RevitBridgeClient.AddinVersion
                + "\r\n" + (String.IsNullOrEmpty(bridge.LastError) ? "Start SIMS 3D, then press Open in Revit in the Results tab."
                    : "Last error: " + bridge.LastError);
            TaskDialog.Show("SIMS 3D bridge", text);
            return Result.Succeeded;
        }
    }
}
