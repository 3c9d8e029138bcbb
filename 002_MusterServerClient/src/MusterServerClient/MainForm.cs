/*
 * Hosts a WebView2 page as the app window and keeps a few view fields (view, kind, query, surface,
 * selection, last import, error) that are turned into one JSON state and pushed to the page after
 * every change. Page messages arrive in OnWebMessage, which updates those fields or calls the
 * host, then calls Push; Push rebuilds the state with BuildState and runs window.musterRender with
 * it. Push does nothing until OnLoad has created the WebView2 core. An optional drive file, found
 * through an environment variable, replays the same kinds of changes and saves screenshots, and a
 * named event signalled from outside brings the window forward.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MusterServerClient;

/// <summary>
/// The native window. WebView2 renders the screens from blanks built by the
/// core (<see cref="Ui"/>); this class only owns the window, the command
/// channel between the page and the core, and the hosted UI automation driver.
/// </summary>
public sealed class MainForm : Form
{
    private readonly ServerHost _host;
    private readonly EventWaitHandle _showEvent;
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// The record last opened; BuildState sends a deep clone, so the page never shares this node.
    /// </summary>
    private JsonObject? _selected;
    private string? _lastImport;
    /// <summary>
    /// Starting state: records view, no kind filter, empty query, analytic surface.
    /// </summary>
    private string _view = "records", _kind = "", _query = "", _surface = "analytic";
    /// <summary>
    /// While set, BuildState sends only the four view fields and this message, skipping every host
    /// query.
    /// </summary>
    private string? _error;
    private bool _coreReady;

    public MainForm(ServerHost host, EventWaitHandle showEvent)
    {
        _host = host;
        _showEvent = showEvent;
        Text = "CyvoRo";
        ClientSize = new System.Drawing.Size(1150, 740);
        MinimumSize = new System.Drawing.Size(900, 560);
        BackColor = System.Drawing.ColorTranslator.FromHtml("#0d1b2a");
        try
        {
            var ico = Path.Combine(AppContext.BaseDirectory, "assets", "muster.ico");
            if (File.Exists(ico))
                Icon = new System.Drawing.Icon(ico);
        }
        catch { /* the title bar keeps the app's own icon */ }
        Controls.Add(_web);
        Load += OnLoad;
        // Timeout -1 waits forever, and executeOnlyOnce false re-arms the wait, so every signal
        // runs this again on a pool thread, which is why the window work goes through BeginInvoke.
        ThreadPool.RegisterWaitForSingleObject(_showEvent, (_, _) =>
        {
            try
            {
                BeginInvoke(new Action(() =>
                {
                    // Restoring first lets a minimized window come forward before Activate.
                    WindowState = FormWindowState.Normal;
                    Activate();
                    BringToFront();
                }));
            }
            catch { /* the window is already gone */ }
        }, null, -1, false);
    }

    private async void OnLoad(object? sender, EventArgs e)
    {
        // The browser profile lives in a webview2 folder under the host's data root.
        var userData = Path.Combine(_host.DataRoot, "webview2");
        Directory.CreateDirectory(userData);
        var env = await CoreWebView2Environment.CreateAsync(null, userData);
        await _web.EnsureCoreWebView2Async(env);
        // The handler is attached before _coreReady is set and before navigation, so no page
        // message arrives without it.
        _web.CoreWebView2.WebMessageReceived += OnWebMessage;
        _coreReady = true;
        var iconPng = Path.Combine(AppContext.BaseDirectory, "assets", "icon-1024.png");
        // The page is loaded from a string, so the icon's file name inside it is replaced with a
        // data URI of the PNG bytes, or with an empty string when the file is absent.
        var iconSrc = File.Exists(iconPng)
            ? "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(iconPng))
            : "";
        _web.NavigateToString(Ui.Html().Replace("icon-1024.png", iconSrc));
        // A fixed pause before the first render; Push itself does not check whether the page has
        // defined musterRender yet.
        await Task.Delay(400);
        Push();
        var driveDir = Environment.GetEnvironmentVariable("MUSTER_DRIVE_DIR");
        if (!string.IsNullOrEmpty(driveDir))
        {
            try
            {
                // A missing or unparsable drive.json throws and lands in the catch below, which
                // shows its message as the error screen.
                var cfg = JsonNode.Parse(File.ReadAllText(Path.Combine(driveDir, "drive.json")))?.AsObject();
                if (cfg != null)
                    await RunDrive(cfg);
            }
            catch (Exception ex)
            {
                _error = ex.Message;
                Push();
            }
        }
    }

    private JsonObject BuildState()
    {
        var st = new JsonObject
        {
            ["view"] = _view,
            ["kind"] = _kind,
            ["query"] = _query,
            ["surface"] = _surface,
        };
        if (_error != null)
        {
            st["error"] = _error;
            return st;
        }
        // BuildState calls Search eight times: once for the visible list, once for ticket ids and
        // once for each of the six kinds counted below.
        st["records"] = _host.Search(_kind, _query, _surface);
        st["selected"] = _selected?.DeepClone();
        var ids = new JsonArray();
        // Ticket ids come from an empty analytic ticket search; a result without hits gives an
        // empty list, and hits without a record_id are skipped.
        var ticketsArr = _host.Search("ticket", "", "analytic")["hits"]?.AsArray()
            ?? new JsonArray();
        foreach (var h in ticketsArr)
            if (h?["record_id"] != null) ids.Add(h["record_id"]!.DeepClone());
        st["tickets"] = ids;
        st["drafts"] = _host.DraftsFromStore();
        var receipts = _host.Receipts();
        st["receipts"] = receipts;
        var recsArr = receipts["receipts"]?.AsArray();
        // The chain head is the hash of the last receipt, or null when there are none.
        st["chainHead"] = recsArr is { Count: > 0 }
            ? recsArr[recsArr.Count - 1]?["hash"]?.DeepClone() : null;
        // What is in the database right now, per kind — the proof the data
        // arrived: each number is a query the analytic store answered.
        var ingest = new JsonObject();
        var total = 0;
        foreach (var k in new[] { "person", "company", "deal", "ticket", "conversation", "activity" })
        {
            // A missing count counts as 0; counts of 3, 2, 0, 5, 0 and 1 give a total of 11.
            var n = _host.Search(k, "", "analytic")["count"]?.GetValue<int>() ?? 0;
            ingest[k] = n;
            total += n;
        }
        st["ingest"] = new JsonObject { ["counts"] = ingest, ["total"] = total };
        st["lastImport"] = _lastImport;
        return st;
    }

    /// <summary>Hand the freshly rendered screen to the page.</summary>
    private void Push()
    {
        // Changes made before the core is ready stay in the fields and show up on the next Push.
        if (!_coreReady) return;
        try
        {
            var state = BuildState();
            // The web message only wakes the page; the state rides inside the
            // script itself, so delivery does not depend on message ordering.
            _web.CoreWebView2.PostWebMessageAsJson("{\"type\":\"render\"}");
            // JSON is a valid script expression, so the state goes in as an object literal
            // argument.
            var payload = "window.musterRender(" + state.ToJsonString() + ");";
            // The script task is discarded, so its result or a script error never reaches this
            // method.
            _ = _web.CoreWebView2.ExecuteScriptAsync(payload);
        }
        catch (Exception ex)
        {
            // A failure here is only recorded; it is rendered on the next successful Push, not
            // retried.
            _error = ex.Message;
        }
    }

    /// <summary>A press from the page: no further authority than the visible buttons.</summary>
    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // A message that is JSON but not an object throws in AsObject and becomes the error
            // screen.
            var msg = JsonNode.Parse(e.WebMessageAsJson)?.AsObject();
            if (msg == null) return;
            var cmd = msg["cmd"]?.GetValue<string>() ?? "";
            // Each command starts without the previous error; an unknown command changes nothing
            // else and does not push.
            _error = null;
            switch (cmd)
            {
                case "nav":
                    _view = msg["view"]?.GetValue<string>() ?? "records";
                    Push();
                    break;
                case "search":
                    _query = msg["query"]?.GetValue<string>() ?? "";
                    _kind = msg["kind"]?.GetValue<string>() ?? "";
                    _view = "records";
                    Push();
                    break;
                case "surface":
                    _surface = msg["surface"]?.GetValue<string>() ?? "analytic";
                    Push();
                    break;
                case "open":
                    // The record is read through the current surface, so switching surface changes
                    // what the next open returns.
                    _selected = _host.Read(msg["record_id"]?.GetValue<string>() ?? "", _surface);
                    _view = "record";
                    Push();
                    break;
                case "draft":
                    // The draft result is not kept here; the drafts view reads the store again in
                    // BuildState.
                    _host.DraftFor(msg["ticket_id"]?.GetValue<string>() ?? "");
                    _view = "drafts";
                    Push();
                    break;
                case "copy":
                    // Drafts only ever land here: the operator presses it to
                    // carry an existing draft into a reply. Nothing is sent.
                    var draftId = msg["draft_id"]?.GetValue<string>();
                    // No Push follows a copy; if several drafts match, the last one's body stays
                    // on the clipboard.
                    foreach (var d in _host.DraftsFromStore())
                        if (d?["draft_id"]?.GetValue<string>() == draftId)
                            Clipboard.SetText(d!["body"]?.GetValue<string>() ?? "");
                    break;
                case "import_dialog":
                    var label = msg["label"]?.GetValue<string>()?.Trim() ?? "";
                    var owner = msg["owner"]?.GetValue<string>()?.Trim() ?? "";
                    // Blank inputs fall back in a chain: label "" and owner "" give
                    // mailbox/mailbox; label "Sales" and owner "" give Sales/Sales.
                    if (label.Length == 0) label = "mailbox";
                    if (owner.Length == 0) owner = label;
                    // The dialog is modal; on cancel the view stays as it was but the screen is
                    // still pushed.
                    using (var dlg = new FolderBrowserDialog
                    {
                        Description = "Pick the mailbox export folder to import",
                    })
                        if (dlg.ShowDialog() == DialogResult.OK)
                        {
                            _lastImport = _host.ImportMailboxExport(dlg.SelectedPath, label, owner);
                            _view = "ingest";
                        }
                    Push();
                    break;
            }
        }
        catch (Exception ex)
        {
            _error = ex.Message;
            Push();
        }
    }

    /// <summary>
    /// The UI automation driver, opt-in through MUSTER_DRIVE_DIR. Steps come
    /// from drive.json in that folder; the step set is a closed list — there
    /// is no generic click or type step.
    /// </summary>
    private async Task RunDrive(JsonObject cfg)
    {
        // Screenshots go to evidenceDir, or to the host's data root when it is not given.
        var evidence = cfg["evidenceDir"]?.GetValue<string>() ?? _host.DataRoot;
        Directory.CreateDirectory(evidence);
        // Steps run in order; null entries and unknown actions are skipped, while a non-object
        // entry throws and ends the run through OnLoad's catch.
        foreach (var step in cfg["steps"]?.AsArray() ?? new JsonArray())
        {
            var s = step?.AsObject();
            if (s == null) continue;
            switch (s["action"]?.GetValue<string>() ?? "")
            {
                case "wait_ms":
                    await Task.Delay(s["ms"]?.GetValue<int>() ?? 500);
                    break;
                case "nav":
                    _view = s["view"]?.GetValue<string>() ?? "records";
                    Push();
                    // The 300 ms pauses give the page time to render before the next step, such as
                    // a screenshot.
                    await Task.Delay(300);
                    break;
                case "search":
                    _query = s["query"]?.GetValue<string>() ?? "";
                    _kind = s["kind"]?.GetValue<string>() ?? "";
                    _view = "records";
                    Push();
                    await Task.Delay(300);
                    break;
                case "open_first":
                    // Repeats the current search and opens its first hit; with no hits the view is
                    // unchanged but is pushed again.
                    var hits = _host.Search(_kind, _query, _surface)["hits"];
                    if (hits?.AsArray().FirstOrDefault() is JsonNode hit)
                    {
                        _selected = _host.Read(hit["record_id"]?.GetValue<string>() ?? "", _surface);
                        _view = "record";
                    }
                    Push();
                    await Task.Delay(300);
                    break;
                case "draft":
                    _host.DraftFor(s["ticket"]?.GetValue<string>() ?? "");
                    _view = "drafts";
                    Push();
                    await Task.Delay(300);
                    break;
                case "import":
                    // Unlike the page dialog, a missing owner is passed on as an empty string
                    // rather than replaced by the label.
                    _lastImport = _host.ImportMailboxExport(
                        s["folder"]?.GetValue<string>() ?? "",
                        s["label"]?.GetValue<string>() ?? "mailbox",
                        s["owner"]?.GetValue<string>() ?? "");
                    _view = "ingest";
                    Push();
                    await Task.Delay(300);
                    break;
                case "shot":
                    await Task.Delay(250);
                    var name = s["name"]?.GetValue<string>() ?? "shot.png";
                    // File.Create replaces an existing file of the same name in the evidence
                    // folder.
                    using (var fs = File.Create(Path.Combine(evidence, name)))
                        await _web.CoreWebView2.CapturePreviewAsync(
                            CoreWebView2CapturePreviewImageFormat.Png, fs);
                    break;
                case "quit":
                    // Steps after quit never run.
                    Close();
                    Application.Exit();
                    return;
            }
        }
    }
}
