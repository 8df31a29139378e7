using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

// The tests share the per-user pipe, the add-in's static state and the console, so none run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScanBridge.Tests
{
    static class Fixture
    {
        /// A job with four pipes: two joined at a bend, one structural, one shorter than 5 cm.
        public const string FourPipes = @"{'pipes':[
            {'id':'p1','start':[0,0,1],'end':[3,0,1],'diameter':0.11,'length':3,'confidence':0.93},
            {'id':'p2','start':[3,0,1],'end':[3,4,1],'diameter':0.06,'length':4},
            {'id':'s1','start':[0,1,0],'end':[0,1,3],'diameter':0.2,'length':3,'structural':true},
            {'id':'t1','start':[5,5,5],'end':[5,5,5.03],'diameter':0.05,'length':0.03}],
            'joints':[{'a':'p1','b':'p2','kind':'bend','vertex':[3,0,1]}]}";

        public static string Dir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "scanbridge-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// Writes a test file; single quotes stand for JSON's double quotes.
        public static string Write(string dir, string name, string text, bool json = true)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, json ? text.Replace('\'', '"') : text);
            return path;
        }

        /// A Revit session with a new project open, as EnsureProject leaves it.
        public static UIApplication Project(string dir)
        {
            var ui = new UIApplication(new Application());
            string path = Path.Combine(dir, "project.rvt");
            ui.Application.NewProjectDocument(UnitSystem.Imperial).SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true });
            ui.OpenAndActivateDocument(path);
            return ui;
        }

        public static string Console(Action action)
        {
            var old = System.Console.Out;
            var writer = new StringWriter();
            System.Console.SetOut(writer);
            try { action(); }
            finally { System.Console.SetOut(old); }
            return writer.ToString();
        }

        public static List<T> All<T>(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().ToList();

        public static string Param(Element e, BuiltInParameter p) => e.get_Parameter(p)?.AsString();

        public static void Near(XYZ want, XYZ got) => Assert.True(want.DistanceTo(got) < 1e-6, $"expected {want}, got {got}");
    }
}
