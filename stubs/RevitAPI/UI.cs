// Stand-in of Revit's API (the UI: commands, ribbon, external events, documents in the UI, dialogs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Failed, Cancelled }

    public interface IExternalCommand { Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements); }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public static class TaskDialog
    {
        public static void Show(string title, string mainInstruction)
        {
            // Revit shows a modal dialog and waits for the user; this stub only writes the title
            // and the text to the console, with CRLF turned into LF.
            Console.WriteLine("[" + title + "]");
            Console.WriteLine(mainInstruction.Replace("\r\n", "\n"));
        }
    }

    public class PushButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name; Text = text; AssemblyName = assemblyName; ClassName = className;
        }
        public string Name { get; }
        public string Text { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }

    public class RibbonPanel
    {
        internal RibbonPanel(string tab, string name) { Tab = tab; Name = name; }
        public string Tab { get; }
        public string Name { get; }
        public List<PushButtonData> Items { get; } = new List<PushButtonData>();
        public void AddItem(PushButtonData item) { Items.Add(item); }
    }

    // What Revit hands an add-in at start-up; the tabs and panels made are kept for the host to show.
    public class UIControlledApplication
    {
        public ControlledApplication ControlledApplication { get; } = new ControlledApplication();
        public List<string> Tabs { get; } = new List<string>();
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
        public void CreateRibbonTab(string tabName)
        {
            if (Tabs.Contains(tabName)) throw new ArgumentException("The tab " + tabName + " already exists.");
            Tabs.Add(tabName);
        }
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!Tabs.Contains(tabName)) throw new ArgumentException("There is no tab " + tabName + ".");
            var panel = new RibbonPanel(tabName, panelName);
            Panels.Add(panel);
            return panel;
        }
    }

    public class ExternalEvent : IDisposable
    {
        static readonly List<ExternalEvent> raised = new List<ExternalEvent>();
        readonly IExternalEventHandler handler;
        bool disposed;
        ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);
        /// <summary>
        /// Revit's Raise returns an ExternalEventRequest that tells whether the request was
        /// accepted; this stub returns nothing and drops a raise after Dispose without notice.
        /// </summary>
        public void Raise()
        {
            lock (raised) if (!disposed && !raised.Contains(this)) raised.Add(this);
        }
        public void Dispose()
        {
            lock (raised) { disposed = true; raised.Remove(this); }
        }
        internal static List<IExternalEventHandler> TakeRaised()
        {
            lock (raised)
            {
                var handlers = raised.Select(e => e.handler).ToList();
                raised.Clear();
                return handlers;
            }
        }
    }

    public class UIApplication
    {
        public UIApplication(Application application) { Application = application; }
        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; private set; }

        // One Revit session: a handler added through any UIApplication object runs on every idle pass.
        static readonly object idlingLock = new object();
        static EventHandler<IdlingEventArgs> idling;
        public event EventHandler<IdlingEventArgs> Idling
        {
            add { lock (idlingLock) idling += value; }
            remove { lock (idlingLock) idling -= value; }
        }

        public UIDocument OpenAndActivateDocument(string fileName)
        {
            var doc = Document.Saved(fileName) ?? throw new FileNotFoundException("No document was saved under this path.", fileName);
            return ActiveUIDocument = new UIDocument(doc);
        }

        // Stand-in only: what Revit's main loop does between user actions. Runs the handlers of the
        // external events raised since the last call, then raises Idling once.
        public void RunEvents()
        {
            foreach (var handler in ExternalEvent.TakeRaised()) handler.Execute(this);
            EventHandler<IdlingEventArgs> handlers;
            lock (idlingLock) handlers = idling;
            handlers?.Invoke(this, new IdlingEventArgs());
        }
    }

    public class UIDocument
    {
        internal UIDocument(Document doc) { Document = doc; }
        public Document Document { get; }
        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                Document.ActiveView = value;
                if (!Document.OpenViews.Contains(value.Id)) Document.OpenViews.Add(value.Id);
            }
        }
        public IList<UIView> GetOpenUIViews() => Document.OpenViews.Select(Document.GetElement).OfType<View>().Select(v => new UIView(v)).ToList();
    }

    public class UIView
    {
        readonly View view;
        internal UIView(View view) { this.view = view; }
        public ElementId ViewId => view.Id;
        /// <summary>
        /// Revit zooms the view; this stub, like ZoomToFit below, only prints the view name and
        /// what it was asked to show.
        /// </summary>
        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) =>
            Console.WriteLine("Zoom " + view.Name + ": " + viewCorner1 + " to " + viewCorner2);
        public void ZoomToFit() => Console.WriteLine("Zoom " + view.Name + ": fit");
    }
}
