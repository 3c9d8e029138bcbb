/*
 * Shows a borderless splash window and runs a bundled Python server as a child process, exchanging
 * one JSON request line and one response line with it over stdin and stdout. ServerHost picks the
 * interpreter, and every child it starts gets the store file path in the ECLIPSE_MUSTER_STATE
 * variable. The expected order is EnsureFirstRun to create the store with a one-shot script, then
 * Start, then Tool or its wrappers. ImportMailboxExport stops the server, runs an import script
 * against the same store, and restarts the server even if the import throws. DraftsFromStore skips
 * the server and reads the store file directly.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using MusterServer.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MusterServerClient;

// The splash screen, on the brand canvas (dark #0D1B2A).
internal sealed class SplashForm : Form
{
    /// <summary>
    /// Builds a single-column table; controls fill rows in the order added, so when the icon file
    /// is absent the four labels move up one row.
    /// </summary>
    public SplashForm()
    {
        Text = "CyvoRo";
        ClientSize = new Size(520, 380);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.None;
        BackColor = ColorTranslator.FromHtml("#0d1b2a");
        ForeColor = Color.White;

        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            BackColor = ColorTranslator.FromHtml("#0d1b2a"),
        };
        // The icon is looked up beside the executable, and the File.Exists check keeps
        // Image.FromFile from throwing when it is missing.
        var icon = Path.Combine(AppContext.BaseDirectory, "assets", "icon-1024.png");
        if (File.Exists(icon))
        {
            panel.Controls.Add(new PictureBox
            {
                Image = Image.FromFile(icon),
                SizeMode = PictureBoxSizeMode.Zoom,
                Height = 110,
                Dock = DockStyle.Fill,
            });
        }
        panel.Controls.Add(new Label
        {
            Text = "PELRANOR",
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 20, FontStyle.Bold),
            ForeColor = Color.White,
            Dock = DockStyle.Fill,
            Height = 44,
        });
        panel.Controls.Add(new Label
        {
            Text = "Muster",
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 15, FontStyle.Regular),
            ForeColor = ColorTranslator.FromHtml("#0ff6f7"),
            Dock = DockStyle.Fill,
            Height = 32,
        });
        panel.Controls.Add(new Label
        {
            Text = "Version " + VersionInfo.Version + " - UNSIGNED",
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 10),
            ForeColor = ColorTranslator.FromHtml("#a0aec0"),
            Dock = DockStyle.Fill,
            Height = 26,
        });
        panel.Controls.Add(new Label
        {
            Text = "Provenance. Governance. Proof.",
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 11, FontStyle.Italic),
            ForeColor = ColorTranslator.FromHtml("#a0aec0"),
            Dock = DockStyle.Fill,
            Height = 30,
        });
        Controls.Add(panel);
    }
}

// The Muster server, embedded: the bundled server over stdio, as a child process. Tool calls go through
// the server's tools (record_search, record_read, receipt_list, reply_draft).
public sealed class ServerHost : IDisposable
{
    public string DataRoot { get; }
    public string StoreFile { get; }
    public string ServerDir { get; }
    public string PythonExe { get; }
    public string? FirstRunReport { get; private set; }

    /// <summary>
    /// Null whenever the server is not running; Call and Tool throw until Start sets it.
    /// </summary>
    private Process? _proc;
    /// <summary>
    /// Request id counter shared by Call and Tool, raised by one before each request.
    /// </summary>
    private int _rid;
    private readonly object _lock = new();

    public ServerHost(string dataRoot)
    {
        DataRoot = dataRoot;
        StoreFile = StorePaths.StoreFile(dataRoot);
        ServerDir = Path.Combine(AppContext.BaseDirectory, "server");
        var bundled = Path.Combine(AppContext.BaseDirectory, "python", "python.exe");
        // Lookup order: the bundled python.exe, then the MUSTER_PYTHON variable, then plain
        // "python" resolved from the PATH.
        PythonExe = File.Exists(bundled) ? bundled : (Environment.GetEnvironmentVariable("MUSTER_PYTHON") ?? "python");
    }

    /// <summary>
    /// Runs a script under ServerDir to completion and returns its stdout; a non-zero exit code
    /// throws with the trimmed stderr and stdout in the message.
    /// </summary>
    private string RunBundled(string scriptRel, params string[] args)
    {
        var psi = new ProcessStartInfo
        {
            FileName = PythonExe,
            WorkingDirectory = ServerDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // Each argument is wrapped in double quotes, so a folder path with spaces stays one
        // argument; ("init", "--state") becomes "\"<script path>\" \"init\" \"--state\"".
        psi.Arguments = string.Join(" ", new[] { Path.Combine(ServerDir, scriptRel) }.Concat(args).Select(a => "\"" + a + "\""));
        psi.Environment["ECLIPSE_MUSTER_STATE"] = StoreFile;
        using var p = Process.Start(psi)!;
        // stderr is read alongside stdout, so a full pipe cannot stall the script.
        var errRead = p.StandardError.ReadToEndAsync();
        var outp = p.StandardOutput.ReadToEnd();
        // Waits for the background stderr read only after stdout has reached its end.
        var err = errRead.Result;
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{scriptRel} exited {p.ExitCode}: {err.Trim()} {outp.Trim()}");
        return outp;
    }

    // First run: create the empty store with the bundled store tool.
    public void EnsureFirstRun()
    {
        Directory.CreateDirectory(DataRoot);
        // An existing store file means setup already ran, and FirstRunReport then stays null.
        if (File.Exists(StoreFile)) return;
        FirstRunReport = RunBundled(Path.Combine("tools", "tenant_store.py"), "init", "--state", StoreFile);
    }

    /// <summary>
    /// Launches server.py with stdin and stdout redirected for the request/response exchange, then
    /// performs the protocol handshake.
    /// </summary>
    public void Start()
    {
        var psi = new ProcessStartInfo
        {
            FileName = PythonExe,
            WorkingDirectory = ServerDir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        psi.Arguments = "\"" + Path.Combine(ServerDir, "server.py") + "\"";
        psi.Environment["ECLIPSE_MUSTER_STATE"] = StoreFile;
        _proc = Process.Start(psi)!;
        // stderr is drained and dropped, so the server never blocks on a full pipe.
        _proc.BeginErrorReadLine();
        // The initialize request must be the first message; its response line is read and
        // discarded.
        Call("initialize", new JsonObject { ["protocolVersion"] = "2025-03-26" });
    }

    /// <summary>
    /// Closing stdin tells the server to exit, and it gets up to three seconds before Kill; errors
    /// are swallowed, so Stop also works when the server never started or has already exited.
    /// </summary>
    public void Stop()
    {
        try { _proc?.StandardInput.Close(); _proc?.WaitForExit(3000); } catch { }
        try { _proc?.Kill(); } catch { }
        _proc?.Dispose();
        _proc = null;
    }

    /// <summary>
    /// Writes one framed request and takes the next stdout line as its reply, so the server must
    /// answer each request with exactly one line.
    /// </summary>
    private string Call(string method, JsonObject parameters)
    {
        if (_proc == null) throw new InvalidOperationException("server not started");
        var id = ++_rid;
        _proc.StandardInput.Write(McpFraming.BuildRequest(id, method, parameters));
        _proc.StandardInput.Flush();
        return _proc.StandardOutput.ReadLine() ?? throw new InvalidOperationException("Muster server closed the stream");
    }

    // Tool calls are serialized: one request, one response line, under the lock.
    public JsonObject Tool(string name, JsonObject arguments)
    {
        lock (_lock)
        {
            var id = ++_rid;
            if (_proc == null) throw new InvalidOperationException("server not started");
            _proc.StandardInput.Write(McpFraming.BuildToolCall(id, name, arguments));
            _proc.StandardInput.Flush();
            var line = _proc.StandardOutput.ReadLine() ?? throw new InvalidOperationException("Muster server closed the stream");
            // McpFraming pulls the tool's text payload out of the response line, and that text is
            // parsed as the JSON result.
            var inner = McpFraming.ExtractToolText(line);
            // A payload that parses to JSON null yields an empty object.
            return JsonNode.Parse(inner)?.AsObject() ?? new JsonObject();
        }
    }

    public JsonObject Search(string kind, string query, string surface) =>
        Tool("record_search", new JsonObject { ["kind"] = kind, ["query"] = query, ["surface"] = surface });

    public JsonObject Read(string recordId, string surface) =>
        Tool("record_read", new JsonObject { ["record_id"] = recordId, ["surface"] = surface });

    public JsonObject Receipts() => Tool("receipt_list", new JsonObject());

    public JsonObject DraftFor(string ticketId) =>
        Tool("reply_draft", new JsonObject { ["ticket_id"] = ticketId });

    /// <summary>
    /// Copies five fields of each entry in the store's "drafts" object, skipping entries that are
    /// not objects; DeepClone is needed because a JSON node can belong to only one parent.
    /// </summary>
    public JsonArray DraftsFromStore()
    {
        var result = new JsonArray();
        try
        {
            var root = JsonNode.Parse(File.ReadAllText(StoreFile))?.AsObject();
            if (root?["drafts"] is JsonObject drafts)
                foreach (var kv in drafts)
                    if (kv.Value is JsonObject d)
                        result.Add(new JsonObject
                        {
                            ["draft_id"] = d["draft_id"]?.DeepClone(),
                            ["ticket_id"] = d["ticket_id"]?.DeepClone(),
                            ["body"] = d["body"]?.DeepClone(),
                            ["missing_facts"] = d["missing_facts"]?.DeepClone(),
                            ["attribution"] = d["attribution"]?.DeepClone(),
                        });
        }
        catch { }
        return result;
    }

    // The import path: the bundled mail_ingest.py, run against the store while the server is stopped;
    // the server is started again afterwards.
    public string ImportMailboxExport(string folder, string label, string ownerEmail)
    {
        // The server is stopped so the import script has the store file to itself while it writes.
        Stop();
        try
        {
            var script = Path.Combine("tools", "mail_ingest.py");
            return RunBundled(script,
                "import", "--state", StoreFile,
                "--source", folder, "--label", label, "--owner-email", ownerEmail,
                "--export-out", Path.Combine(DataRoot, "mail-export-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".json"));
        }
        finally { Start(); }
    }

    /// <summary>
    /// Disposing stops the child process, so a using block shuts down the server.
    /// </summary>
    public void Dispose() => Stop();
}
