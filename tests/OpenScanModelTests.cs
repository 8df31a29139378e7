/*
 * Runs the open-scan-model command end to end. A background task uses xdotool to type the IFC path
 * into the command's file dialog and press Enter, while the command runs on the test thread with
 * its console output captured. The folder holds plant.ifc and pipes.json but no plant.revit.json,
 * so the run must succeed, build the pipes from pipes.json and report only the missing sidecar.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace ScanBridge.Tests
{
    public class OpenScanModelTests
    {
        [Fact]
        public void PickedIfcOpensWithThePipesBesideItAndTellsTheSidecarIsMissing()
        {
            string dir = Fixture.Dir();
            string ifc = Fixture.Write(dir, "plant.ifc", NativeTests.Ifc("IFCPIPESEGMENT", "gP", "IFCBEAM", "gB"), json: false);
            Fixture.Write(dir, "pipes.json", Fixture.FourPipes);
            // The user types the IFC's path into the file dialog and presses Enter.
            var user = Task.Run(() =>
            {
                // The --sync flags wait until the dialog window exists and has focus, so the
                // typing cannot start before the command has opened it.
                using var xdotool = Process.Start(new ProcessStartInfo("xdotool",
                    $"search --sync --name \"Open a {Edition.ProductName} scan model\" windowfocus --sync type --delay 20 \"" + ifc + "\"") { UseShellExecute = false });
                xdotool.WaitForExit();
                Process.Start(new ProcessStartInfo("xdotool", "key Return") { UseShellExecute = false }).WaitForExit();
            });
            var result = Result.Failed;

            string dialog = Fixture.Console(() =>
            {
                string message = "";
                result = new OpenScanModel().Execute(new ExternalCommandData(new UIApplication(new Application())), ref message, new ElementSet());
            });

            Assert.True(user.Wait(10000));
            Assert.Equal(Result.Succeeded, result);
            Assert.Contains("[Open scan model]\nOpened the scan model from IFC. Created 2 pipes and 1 elbows", dialog);
            Assert.Contains("No plant.revit.json next to the IFC: steel, decks and railings stay as IFC shapes", dialog);
            // pipes.json sits beside the IFC, so no missing-pipes note may appear.
            Assert.DoesNotContain("No pipes.json", dialog);
        }
    }
}
