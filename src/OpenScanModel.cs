using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using WinForms = System.Windows.Forms;

namespace ScanBridge;

/// <summary>"Open scan model": pick a scan IFC and hand it, together with the pipes.json and
/// .revit.json files found next to it, to the bridge's open handler. Missing side files are
/// reported to the user after the import.</summary>
[Transaction(TransactionMode.Manual)]
public class OpenScanModel : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var ifc = PickIfc();
        if (ifc is null) return Result.Cancelled;

        // The dialog returns a full file path, so the directory part is never null here.
        var folder = Path.GetDirectoryName(ifc)!;
        var baseName = Path.GetFileNameWithoutExtension(ifc);
        // Only the native file is named after the IFC; pipes.json has a fixed name. For example,
        // C:\jobs\a\plant.ifc looks for C:\jobs\a\pipes.json and C:\jobs\a\plant.revit.json.
        var pipesPath = Path.Combine(folder, "pipes.json");
        var nativePath = Path.Combine(folder, baseName + ".revit.json");
        var request = new BridgeRequest
        {
            Type = "open",
            IfcPath = ifc,
            PipesPath = File.Exists(pipesPath) ? pipesPath : null,
            NativePath = File.Exists(nativePath) ? nativePath : null,
            Name = baseName,
        };

        var outcome = BridgeOpenHandler.Open(data.Application, request);
        if (!outcome.Ok)
        {
            message = outcome.Message;
            TaskDialog.Show("Open scan model", outcome.Message);
            // A cancel from the handler is still shown to the user but returns Cancelled rather
            // than Failed.
            return outcome.Cancelled ? Result.Cancelled : Result.Failed;
        }

        var tips = "";
        if (request.PipesPath is null) tips += "\r\n\r\nNo pipes.json next to the IFC: pipes stay as IFC shapes.";
        if (request.NativePath is null)
            tips += $"\r\n\r\nNo {baseName}.revit.json next to the IFC: steel, decks and railings stay as IFC "
                  + $"shapes (re-run the job with a current SIMS 3D server to get them native).";
        TaskDialog.Show("Open scan model", outcome.Message + tips);
        return Result.Succeeded;
    }

    /// <summary>Pick the scan model with a file dialog, opened in the newest job folder when there is one.</summary>
    private static string? PickIfc()
    {
        const string productName = "SIMS 3D";
        var local = System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.LocalApplicationData);
        var jobs = System.IO.Path.Combine(local, "Sims3DRevit", "jobs");
        using var dialog = new WinForms.OpenFileDialog
        {
            Title = $"Open a {productName} scan model",
            Filter = $"{productName} scan model (*.ifc)|*.ifc",
        };
        if (Directory.Exists(jobs))
        {
            // The most recently written job folder wins. If the jobs folder has no subfolders,
            // newest is null and the dialog opens on the jobs folder itself.
            var newest = Directory.EnumerateDirectories(jobs)
                .OrderByDescending(Directory.GetLastWriteTimeUtc)
                .FirstOrDefault();
            dialog.InitialDirectory = newest ?? jobs;
        }

        // Returns null when the user closes the dialog, which Execute turns into Result.Cancelled.
        return dialog.ShowDialog() == WinForms.DialogResult.OK ? dialog.FileName : null;
    }
}
