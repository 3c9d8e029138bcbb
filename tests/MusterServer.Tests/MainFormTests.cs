/*
 * Drives MainForm through the WebView2 stub: a page message goes in through PostMessageFromPage,
 * and the state comes back out of the render script the form last ran. Each test gets its own
 * started host with the fixture mailbox imported, and waits for the form's first render.
 * ProgramTests instead runs the built executable as a child process with a scripted drive and
 * checks the store file it leaves behind.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.WinForms;
using MusterServerClient;

namespace MusterServer.Tests;

/// <summary>The page's presses, through a MainForm shown under Xvfb with a real ServerHost.</summary>
public sealed class MainFormTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own data folder and server.
    /// </summary>
    private readonly ServerHost _host = Fixtures.StartedHost(Fixtures.NewFolder());
    private readonly MainForm _form;
    private readonly WebView2 _web;

    public MainFormTests()
    {
        // Installed on the test thread so that awaits inside MainForm resume here, where the
        // DoEvents loop below pumps them.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        _host.ImportMailboxExport(Fixtures.Mailbox(), Fixtures.Owner, Fixtures.Owner);
        _form = new MainForm(_host, new EventWaitHandle(false, EventResetMode.AutoReset));
        _web = _form.Controls.OfType<WebView2>().Single();
        _form.Show();
        // Pumps messages for up to 20 seconds, until the form's first render has set LastScript.
        // If that never happens, the loop just ends and the first Press fails on the null script.
        var until = DateTime.UtcNow.AddSeconds(20);
        while (_web.CoreWebView2?.LastScript == null && DateTime.UtcNow < until) Application.DoEvents();
    }

    public void Dispose()
    {
        _form.Dispose();
        _host.Dispose();
    }

    /// <summary>Presses a page button and returns the state the window then rendered.</summary>
    private JsonObject Press(string message)
    {
        // Press relies on the handler rendering before PostMessageFromPage returns, because it
        // reads LastScript straight after.
        _web.CoreWebView2.PostMessageFromPage(message);
        var script = _web.CoreWebView2.LastScript!;
        Assert.StartsWith("window.musterRender(", script);
        // Cuts off the 20-character prefix window.musterRender( and the last two characters that
        // follow the JSON argument, leaving the state object.
        return JsonNode.Parse(script.Substring(20, script.Length - 22))!.AsObject();
    }

    [Fact]
    public void NavShowsEachScreenWithTheImportedCounts()
    {
        foreach (var view in new[] { "records", "record", "drafts", "ledger", "ingest", "about" })
            Assert.Equal(view, Press($"{{\"cmd\":\"nav\",\"view\":\"{view}\"}}")["view"]!.GetValue<string>());
        var state = Press("{\"cmd\":\"nav\",\"view\":\"ingest\"}");
        // The two-mail export yields six records in all, one of them a ticket; its id ticket-1 is
        // the one the draft tests use.
        Assert.Equal(6, state["ingest"]!["total"]!.GetValue<int>());
        Assert.Equal(1, state["ingest"]!["counts"]!["ticket"]!.GetValue<int>());
        Assert.Equal("ticket-1", state["tickets"]![0]!.GetValue<string>());
    }

    [Fact]
    public void SearchSurfaceAndOpenShowWhatEachSurfaceShows()
    {
        var state = Press("{\"cmd\":\"search\",\"query\":\"ann lee\",\"kind\":\"person\"}");
        Assert.Equal(1, state["records"]!["count"]!.GetValue<int>());
        // On the default surface the email's local part is masked down to its first letter; after
        // switching to the owner surface, the same hit shows the whole address.
        Assert.Equal("a***@acme.test", state["records"]!["hits"]![0]!["fields"]!["email"]!.GetValue<string>());
        state = Press("{\"cmd\":\"surface\",\"surface\":\"owner\"}");
        Assert.Equal("ann@acme.test", state["records"]!["hits"]![0]!["fields"]!["email"]!.GetValue<string>());
        state = Press("{\"cmd\":\"open\",\"record_id\":\"person-1\"}");
        Assert.Equal("record", state["view"]!.GetValue<string>());
        Assert.Equal("ann@acme.test", state["selected"]!["fields"]!["email"]!.GetValue<string>());
    }

    [Fact]
    public void AFailedPressShowsTheErrorAndTheNextPressClearsIt()
    {
        // A press that fails still renders: the state carries the error text, and the records
        // member is absent.
        var state = Press("{\"cmd\":\"open\",\"record_id\":\"person-9\"}");
        Assert.Contains("unknown record: person-9", state["error"]!.GetValue<string>());
        Assert.Null(state["records"]);
        state = Press("{\"cmd\":\"nav\",\"view\":\"records\"}");
        Assert.Null(state["error"]);
        // The next press clears the error and brings back all six imported records.
        Assert.Equal(6, state["records"]!["count"]!.GetValue<int>());
    }

    [Fact]
    public void ADraftIsListedReceiptedAndCopied()
    {
        var state = Press("{\"cmd\":\"draft\",\"ticket_id\":\"ticket-1\"}");
        Assert.Equal("drafts", state["view"]!.GetValue<string>());
        var draft = state["drafts"]!.AsArray().Single()!;
        Assert.Contains("Ann Lee", draft["body"]!.GetValue<string>());
        Assert.True(state["receipts"]!["chain_valid"]!.GetValue<bool>());
        Assert.Equal("draft.create", state["receipts"]!["receipts"]!.AsArray().Last()!["type"]!.GetValue<string>());
        // The state this copy press renders is not needed; only the clipboard is checked.
        Press("{\"cmd\":\"copy\",\"draft_id\":\"draft-1\"}");
        Assert.Equal(draft["body"]!.GetValue<string>(), Clipboard.GetText());
    }

    [Fact]
    public void AQueryWithAnApostropheStaysWholeInTheRenderedSearchBox()
    {
        Press("{\"cmd\":\"search\",\"query\":\"O'Brien\",\"kind\":\"\"}");
        var page = Path.Combine(Fixtures.NewFolder(), "page.html");
        // Builds the same page the stub would screenshot, but has Chromium dump the parsed DOM
        // instead. If the apostrophe ended the string it sits in, the value attribute would be cut
        // short and the assertion would fail.
        File.WriteAllText(page, _web.CoreWebView2.Html + "<script>" + _web.CoreWebView2.LastScript + "</script>");
        var psi = new ProcessStartInfo("chromium", $"--headless --no-sandbox --disable-gpu \"--user-data-dir={Fixtures.NewFolder()}\"" +
            $" --dump-dom \"{new Uri(page).AbsoluteUri}\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var chromium = Process.Start(psi)!;
        // Stderr is drained in the background so that Chromium cannot block on a full stderr pipe
        // while stdout is read to its end.
        chromium.StandardError.ReadToEndAsync();
        Assert.Contains("id=\"q\" style=\"flex:2\" value=\"O'Brien\"", chromium.StandardOutput.ReadToEnd());
    }
}

public class ProgramTests
{
    [Fact]
    public void TheDriveImportsSearchesOpensDraftsAndQuits()
    {
        var data = Fixtures.NewFolder();
        var drive = Fixtures.NewFolder();
        // Backslashes are doubled because the folder path is spliced by hand into a JSON string
        // literal.
        var mail = Fixtures.Mailbox().Replace("\\", "\\\\");
        File.WriteAllText(Path.Combine(drive, "drive.json"), "{\"steps\":[" +
            $"{{\"action\":\"import\",\"folder\":\"{mail}\",\"label\":\"{Fixtures.Owner}\",\"owner\":\"{Fixtures.Owner}\"}}," +
            "{\"action\":\"search\",\"query\":\"invoice\"},{\"action\":\"open_first\"}," +
            "{\"action\":\"draft\",\"ticket\":\"ticket-1\"},{\"action\":\"quit\"}]}");
        var exe = Path.Combine(AppContext.BaseDirectory, "MusterServerClient.exe");
        // The Mono.Runtime type exists only under Mono, and there the executable has to be started
        // through the mono command.
        var mono = Type.GetType("Mono.Runtime") != null;
        var psi = new ProcessStartInfo(mono ? "mono" : exe, mono ? $"\"{exe}\"" : "") { UseShellExecute = false };
        psi.Environment["MUSTER_DATA_DIR"] = data;
        psi.Environment["MUSTER_DRIVE_DIR"] = drive;
        using var program = Process.Start(psi)!;
        // The drive's final quit step is what lets the program end on its own within the 90
        // seconds.
        Assert.True(program.WaitForExit(90000), "the program did not end by itself");
        var store = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "store.json")))!;
        Assert.Equal(6, store["records"]!.AsObject().Count);
        // The drive's draft step against ticket-1 must have been saved to the store as draft-1.
        Assert.Equal("ticket-1", store["drafts"]!["draft-1"]!["ticket_id"]!.GetValue<string>());
    }
}
