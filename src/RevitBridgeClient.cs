/*
 * Runs a background client that keeps reconnecting to a per-user named pipe, exchanges
 * newline-delimited JSON with the server, and passes open requests to an owner callback. Each
 * session sends a hello, then a heartbeat every 15 s, and answers ping and status requests. The
 * callback later calls Report to send the result back. Every write goes through Send, which
 * serializes payloads under one lock and silently drops them while no session is live. The
 * expected order is to construct, then Start, then Dispose.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using Autodesk.Revit.UI;

namespace ScanBridge
{
    /// <summary>
    /// Connects to the SIMS 3D server over a named pipe and imports a scan model into this Revit session.
    /// The server owns the listening end, and the plugin just connects out.
    /// </summary>
    public sealed class RevitBridgeClient : IDisposable
    {
        /// <summary>Pipe base name. The full endpoint appends the user's name (PipeNameForUser).</summary>
        public const string PipeName = "sims3d-revit-v1";
        public const string AddinVersion = "1.0.0";
        /// <summary>The one pipe name both this client and the server's PipeServer.dll derive from the
        /// Windows user. A named pipe shares a single namespace machine-wide and the first creator owns
        /// it, so per-user names keep each user's conversation on their own pipe.</summary>
        public static string PipeNameForUser()
        {
            // A null user name falls back to "user". Lowercasing first lets the filter below test
            // only lowercase letters.
            var user = (Environment.UserName ?? "user").ToLowerInvariant();
            var sb = new StringBuilder(user.Length);
            foreach (var ch in user)
            {
                // Only ASCII a-z, digits, '_', '.' and '-' survive; anything else becomes '-', so
                // the length is unchanged. For example, "Build Agent" becomes
                // "sims3d-revit-v1-build-agent".
                bool keep = ch is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '.' or '-';
                sb.Append(keep ? ch : '-');
            }
            return PipeName + "-" + sb.ToString();
        }
        /// <summary>
        /// Case-insensitive binding lets camel-case keys such as "pipesPath" fill PipesPath.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions =
            new() { PropertyNameCaseInsensitive = true };

        private readonly string _revitVersion;
        private readonly object _writeLock = new();
        private readonly Action<BridgeRequest, RevitBridgeClient> _onOpen;
        private Thread? _thread;
        /// <summary>
        /// These fields are volatile because the pipe thread, the heartbeat timer and outside
        /// callers all touch them.
        /// </summary>
        private volatile bool _running;
        private volatile StreamWriter? _writer;
        private System.Threading.Timer? _heartbeat;

        public RevitBridgeClient(string revitVersion, Action<BridgeRequest, RevitBridgeClient> onOpen)
        {
            _revitVersion = revitVersion ?? "";
            _onOpen = onOpen;
        }

        public bool Connected { get; private set; }
        /// <summary>Last connection or send error.</summary>
        public string? LastError { get; private set; }
        public string? DocumentTitle { get; private set; }

        public void Start()
        {
            // A second Start is a no-op. Dispose clears _thread, so Start can run again
            // afterwards.
            if (_thread != null) return;
            _running = true;
            _thread = new Thread(Loop) { IsBackground = true, Name = $"{Edition.ProductName} Revit bridge" };
            _thread.Start();
        }

        private void Loop()
        {
            while (_running)
            {
                try
                {
                    // A fresh stream is created on each pass and disposed when the iteration ends.
                    using var pipe = new NamedPipeClientStream(
                        ".", PipeNameForUser(), PipeDirection.InOut, PipeOptions.Asynchronous);
                    // If no server is listening, the 1.5 s timeout plus a 1.5 s sleep gives a
                    // retry roughly every 3 s.
                    try { pipe.Connect(1500); }
                    catch (TimeoutException) { Thread.Sleep(1500); continue; }
                    Handle(pipe);
                }
                catch (Exception ex) { LastError = ex.Message; }
                if (!_running) break;
                Thread.Sleep(2000); // wait before reconnecting
            }
        }

        private void Handle(Stream stream)
        {
            // Passing false omits the byte-order mark, so the first line the server reads is pure
            // JSON.
            var encoding = new UTF8Encoding(false);
            var reader = new StreamReader(stream, encoding, false, 4096);
            // AutoFlush pushes each line out immediately, and "\n" is the message delimiter.
            var writer = new StreamWriter(stream, encoding, 4096, false) { AutoFlush = true, NewLine = "\n" };
            // The writer is published before the hello because Send does nothing while _writer is
            // null.
            lock (_writeLock) _writer = writer;
            Connected = true;
            LastError = null;
            Send(new { type = "hello", role = "revit", addinVersion = AddinVersion, revitVersion = _revitVersion, processId = System.Diagnostics.Process.GetCurrentProcess().Id });

            // Liveness pulse to the server.
            _heartbeat = new System.Threading.Timer(_ =>
            {
                // The first beat comes 15 s after connecting. Failures are ignored, so a dead pipe
                // surfaces through ReadLine instead.
                try { Send(new { type = "heartbeat" }); } catch { }
            }, null, 15000, 15000);

            try
            {
                // ReadLine blocks and returns null when the server closes the pipe, which ends the
                // session. _running is checked only between lines.
                while (_running && reader.ReadLine() is { } line)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    BridgeRequest? request;
                    // Malformed lines are skipped without a reply, and unknown types also fall
                    // through the switch unanswered.
                    try { request = JsonSerializer.Deserialize<BridgeRequest>(line, JsonOptions); }
                    catch { continue; }
                    if (request is null) continue;

                    switch ((request.Type ?? "").ToLowerInvariant())
                    {
                        case "ping":
                            Send(new { type = "pong" });
                            break;
                        case "status":
                            Send(new { type = "status", id = request.Id, revitVersion = _revitVersion, activeDocument = DocumentTitle });
                            break;
                        // An open request with no PipesPath, or with no callback set, gets no
                        // reply.
                        case "open" when !string.IsNullOrEmpty(request.PipesPath) && _onOpen != null:
                            // Do NOT import here: this is the pipe thread, not Revit's API thread.
                            // The owner's callback decides when the import runs.
                            _onOpen!(request, this);
                            break;
                    }
                }
            }
            finally
            {
                // Clearing the writer here makes any later Send, including a late Report, a silent
                // no-op.
                _heartbeat?.Dispose();
                _heartbeat = null;
                Connected = false;
                lock (_writeLock) _writer = null;
            }
        }

        /// <summary>
        /// This may be called from any thread. A null outcome is reported as a failure with zero
        /// counts, and the title is kept for later status replies.
        /// </summary>
        public void Report(BridgeRequest request, ImportScanPipes.ImportOutcome outcome, string documentTitle)
        {
            DocumentTitle = documentTitle;
            Send(new
            {
                type = "result",
                id = request?.Id,
                jobId = request?.JobId,
                ok = outcome != null && outcome.Ok,
                message = outcome?.Message ?? "Import failed.",
                pipes = outcome != null ? outcome.Pipes : 0,
                fittings = outcome != null ? outcome.Fittings : 0,
                activeDocument = documentTitle,
                completedAt = DateTime.UtcNow.ToString("o"),
            });
        }

        private void Send(object payload)
        {
            // The lock stops the timer, the pipe thread and Report callers from interleaving
            // partial lines.
            lock (_writeLock)
            {
                var w = _writer;
                if (w == null) return;
                try { w.WriteLine(JsonSerializer.Serialize(payload)); }
                catch (Exception ex) { LastError = ex.Message; }
            }
        }

        public void Dispose()
        {
            // Clearing the flag cannot interrupt a blocked ReadLine or Connect, so Join waits at
            // most 1.5 s and then moves on. The thread is a background thread.
            _running = false;
            _heartbeat?.Dispose();
            _heartbeat = null;
            lock (_writeLock) _writer = null;
            try { _thread?.Join(1500); } catch { }
            _thread = null;
        }
    }

    /// <summary>A request from the server.</summary>
    public sealed class BridgeRequest
    {
        public string? Type { get; set; }     // "open" | "ping" | "status"
        public string? Id { get; set; }
        public string? JobId { get; set; }
        public string? PipesPath { get; set; }
        public string? IfcPath { get; set; }
        public string? NativePath { get; set; }
        public string? Name { get; set; }
    }
}
