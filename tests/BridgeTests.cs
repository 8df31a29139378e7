/*
 * Drives BridgeApp as Revit and the desktop would, to test its start-up, its status command and
 * its pipe link. Each test pairs OnStartup with OnShutdown in a finally block, because
 * BridgeApp.Current stays set between the two and a later Status call would still see a running
 * bridge. Status runs the status command and returns what Fixture.Console collects; the stub
 * TaskDialog writes its text there. The pipe test owns the server end, so the add-in connects to
 * it as the client, and the test calls RunEvents while it waits for each answer.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace ScanBridge.Tests
{
    public class BridgeTests
    {
        static string Status() => Fixture.Console(() =>
        {
            string message = "";
            // Each call passes a new UIApplication, yet the text changes with OnStartup and
            // OnShutdown, so the state it reports is not held by this object.
            new ShowBridgeStatus().Execute(new ExternalCommandData(new UIApplication(new Application())), ref message, new ElementSet());
        });

        [Fact]
        public void StartupMakesTheRibbonAndShutdownClearsCurrent()
        {
            var app = new BridgeApp();
            var controlled = new UIControlledApplication();
            Assert.Equal(Result.Succeeded, app.OnStartup(controlled));
            try
            {
                Assert.Same(app, BridgeApp.Current);
                Assert.Equal(new[] { Edition.Tab }, controlled.Tabs);
                RibbonPanel panel = Assert.Single(controlled.Panels);
                Assert.Equal((Edition.Tab, "Scan"), (panel.Tab, panel.Name));
                Assert.Equal(new[] { "Open scan\nmodel", "Bridge\nstatus" }, panel.Items.Select(b => b.Text));
                // GetType with throwOnError set makes a wrong class name fail here with an
                // exception rather than a null; the assembly is loaded from the path the button
                // names.
                foreach (PushButtonData b in panel.Items)
                    Assert.True(typeof(IExternalCommand).IsAssignableFrom(Assembly.LoadFrom(b.AssemblyName).GetType(b.ClassName, true)));
            }
            finally { app.OnShutdown(controlled); }
            Assert.Null(BridgeApp.Current);
        }

        [Fact]
        public void BridgeStatusTellsNotRunningOrWaiting()
        {
            Assert.Contains($"The {Edition.ProductName} bridge is not running", Status());
            var app = new BridgeApp();
            var controlled = new UIControlledApplication();
            app.OnStartup(controlled);
            try
            {
                string text = Status();
                Assert.Contains($"Waiting for the {Edition.ProductName} desktop.", text);
                Assert.Contains("Pipe: " + RevitBridgeClient.PipeNameForUser() + "\nAdd-in: 1.0.0", text);
            }
            finally { app.OnShutdown(controlled); }
            Assert.Contains($"The {Edition.ProductName} bridge is not running", Status());
        }

        [Fact]
        public void DesktopLinkAnswersRequestsAndReportsAnOpenRunOnRevitsThread()
        {
            string dir = Fixture.Dir();
            string pipes = Fixture.Write(dir, "pipes.json", Fixture.FourPipes);
            // The server is made before OnStartup, so the pipe exists when the add-in starts. It
            // allows one instance, in byte mode, and is asynchronous so that the connection wait
            // below can time out after 10 s.
            using var server = new NamedPipeServerStream(RevitBridgeClient.PipeNameForUser(), PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            var app = new BridgeApp();
            var controlled = new UIControlledApplication();
            var ui = new UIApplication(new Application());
            app.OnStartup(controlled);
            try
            {
                Assert.True(server.WaitForConnectionAsync().Wait(10000));
                var writer = new StreamWriter(server, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                var reader = new StreamReader(server);
                var lines = new BlockingCollection<string>();
                // Lines are read on a background task so that Next can call RunEvents on this
                // thread while it waits; heartbeat lines are dropped, so Next only ever sees the
                // other lines.
                Task.Run(() =>
                {
                    string line;
                    while ((line = reader.ReadLine()) != null) if (!line.Contains("heartbeat")) lines.Add(line);
                });
                // Runs up to 100 rounds of RunEvents, each followed by a wait of at most 100 ms,
                // so it gives up after about 10 s. A request whose work the add-in hands to an
                // external event is only answered after one of these RunEvents calls runs it.
                JsonElement Next()
                {
                    // Revit's loop: raised external events run between requests, on this thread.
                    for (int i = 0; i < 100; i++)
                    {
                        ui.RunEvents();
                        if (lines.TryTake(out string line, 100)) return JsonDocument.Parse(line).RootElement;
                    }
                    throw new TimeoutException("no line from the add-in");
                }
                // ToString gives the raw text of a JSON number or string, and True or False for a
                // JSON boolean, hence "True" for ok below.
                string S(JsonElement e, string name) => e.GetProperty(name).ToString();

                JsonElement hello = Next();
                Assert.Equal(("hello", "revit", "1.0.0", "2024"), (S(hello, "type"), S(hello, "role"), S(hello, "addinVersion"), S(hello, "revitVersion")));
                Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().Id, hello.GetProperty("processId").GetInt32());
                writer.WriteLine("{\"type\":\"ping\"}");
                Assert.Equal("pong", S(Next(), "type"));
                // This capitalised type and the lowercase one sent later both get a status answer,
                // and each answer echoes the request id.
                writer.WriteLine("{\"type\":\"Status\",\"id\":\"7\"}");
                JsonElement status = Next();
                Assert.Equal(("status", "7"), (S(status, "type"), S(status, "id")));
                Assert.Contains($"Connected to the {Edition.ProductName} desktop.", Status());

                // Neither gets an answer, and the link stays up: the next answer is the ping's.
                writer.WriteLine("{not json");
                writer.WriteLine("{\"type\":\"open\",\"id\":\"8\"}");
                writer.WriteLine("{\"type\":\"ping\"}");
                Assert.Equal("pong", S(Next(), "type"));

                // Serialize quotes the path and escapes its backslashes, so the line stays valid
                // JSON; no IFC path is sent, so the job opens pipes only.
                writer.WriteLine("{\"type\":\"open\",\"id\":\"9\",\"jobId\":\"j9\",\"name\":\"plant\",\"pipesPath\":" + JsonSerializer.Serialize(pipes) + "}");
                JsonElement result = Next();
                Assert.Equal(("result", "9", "j9", "True", "2", "1"),
                    (S(result, "type"), S(result, "id"), S(result, "jobId"), S(result, "ok"), S(result, "pipes"), S(result, "fittings")));
                Assert.EndsWith("Pipes only: no IFC model came with this job.", S(result, "message"));
                // The open made its new document active, and a later status answer reports the
                // same title.
                Assert.Equal(ui.ActiveUIDocument.Document.Title, S(result, "activeDocument"));
                writer.WriteLine("{\"type\":\"status\",\"id\":\"10\"}");
                Assert.Equal(ui.ActiveUIDocument.Document.Title, S(Next(), "activeDocument"));
            }
            finally { app.OnShutdown(controlled); }
        }
    }
}
