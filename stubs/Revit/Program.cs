// Stand-in of Revit.exe, the host program. It does with an add-in what Revit does, no more: reads the
// manifest, creates its application class and calls OnStartup, shows the ribbon it made, runs Revit's event
// loop on the main thread about every 100 ms, and takes commands from standard input:
//   click NAME   runs the ribbon button NAME (its class is created from the button's assembly)
//   model        prints the active document's elements
//   quit         (or end of input) calls OnShutdown and exits
// Usage: mono Revit.exe path/to/ScanBridge.addin
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: Revit.exe path/to/addin.addin");
            return 2;
        }
        string manifest = Path.GetFullPath(args[0]);
        XElement addin = XDocument.Load(manifest).Descendants("AddIn").First(a => (string)a.Attribute("Type") == "Application");
        string dll = Path.Combine(Path.GetDirectoryName(manifest), (string)addin.Element("Assembly"));
        var app = (IExternalApplication)Assembly.LoadFrom(dll).CreateInstance((string)addin.Element("FullClassName"), false);
        var ui = new UIApplication(new Application());
        var controlled = new UIControlledApplication();
        Console.WriteLine("OnStartup: " + app.OnStartup(controlled));
        foreach (RibbonPanel panel in controlled.Panels)
        {
            Console.WriteLine("Tab \"" + panel.Tab + "\", panel \"" + panel.Name + "\"");
            foreach (PushButtonData b in panel.Items) Console.WriteLine("  button " + b.Name + ": " + b.Text.Replace('\n', ' '));
        }

        var commands = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) commands.Add(line.Trim());
            commands.CompleteAdding();
        }) { IsBackground = true }.Start();
        while (!commands.IsCompleted)
        {
            ui.RunEvents();
            if (!commands.TryTake(out string command, 100)) continue;
            if (command == "quit") break;
            if (command == "model") Console.WriteLine(ui.ActiveUIDocument?.Document.Listing() ?? "No document is open.");
            else if (command.StartsWith("click ")) Click(ui, controlled, command.Substring(6).Trim());
            else if (command.Length > 0) Console.WriteLine("Commands: click NAME, model, quit");
        }
        Console.WriteLine("OnShutdown: " + app.OnShutdown(controlled));
        return 0;
    }

    static void Click(UIApplication ui, UIControlledApplication controlled, string name)
    {
        PushButtonData button = controlled.Panels.SelectMany(p => p.Items).FirstOrDefault(b => b.Name == name);
        if (button == null)
        {
            Console.WriteLine("No button " + name + ".");
            return;
        }
        try
        {
            var command = (IExternalCommand)Assembly.LoadFrom(button.AssemblyName).CreateInstance(button.ClassName, false);
            string message = "";
            Result result = command.Execute(new ExternalCommandData(ui), ref message, new ElementSet());
            Console.WriteLine(name + ": " + result + (string.IsNullOrEmpty(message) ? "" : " (" + message + ")"));
        }
        catch (Exception ex)
        {
            Console.WriteLine(name + " failed: " + ex);
        }
    }
}
