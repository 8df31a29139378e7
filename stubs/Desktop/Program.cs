// Stand-in of the scan desktop app's end of the Revit link. Like the desktop, it owns the per-user named
// pipe and waits for the add-in to connect (again after it leaves); it prints each line the add-in sends
// and sends each line typed on standard input, for example {"type":"ping"}.
// Usage: mono Desktop.exe
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using ScanBridge;

static class Program
{
    static readonly object Gate = new object();
    static StreamWriter writer;

    static void Main()
    {
        new Thread(Serve) { IsBackground = true }.Start(RevitBridgeClient.PipeNameForUser());
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            lock (Gate)
            {
                if (writer == null) Console.WriteLine("(no add-in connected: not sent)");
                else try { writer.WriteLine(line); } catch (IOException ex) { Console.WriteLine("(not sent: " + ex.Message + ")"); }
            }
        }
    }

    static void Serve(object name)
    {
        var encoding = new UTF8Encoding(false);
        while (true)
        {
            using (var pipe = new NamedPipeServerStream((string)name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                Console.WriteLine("Listening on " + name);
                pipe.WaitForConnection();
                Console.WriteLine("Add-in connected");
                var reader = new StreamReader(pipe, encoding);
                lock (Gate) writer = new StreamWriter(pipe, encoding) { AutoFlush = true, NewLine = "\n" };
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null) Console.WriteLine(line);
                }
                catch (IOException) { }
                lock (Gate) writer = null;
                Console.WriteLine("Add-in left");
            }
        }
    }
}
