/*
 * Runs ServerHost against temp folders: first-run store creation, tool-call failures that surface
 * as exceptions, import and search round trips, a server that writes heavily to stderr, and drafts
 * read from a store that does not exist. Most tests use Fixtures.StartedHost, so first run and
 * Start have already happened before any call.
 */
using MusterServerClient;

namespace MusterServer.Tests;

public class ServerHostTests
{
    [Fact]
    public void FirstRunCreatesTheStoreOnce()
    {
        var dir = Fixtures.NewFolder();
        var first = new ServerHost(dir);
        first.EnsureFirstRun();
        Assert.NotNull(first.FirstRunReport);
        Assert.True(File.Exists(first.StoreFile));
        var second = new ServerHost(dir);
        second.EnsureFirstRun();
        // Only the host that actually created the store gets a first-run report; a second host on
        // the same folder gets null.
        Assert.Null(second.FirstRunReport);
    }

    [Fact]
    public void AFailingToolCallThrowsWithTheServersMessage()
    {
        using var host = Fixtures.StartedHost(Fixtures.NewFolder());
        // person-9 does not exist, so the server's error text reaches the exception message.
        var e = Assert.Throws<InvalidOperationException>(() => host.Read("person-9", "analytic"));
        Assert.Contains("unknown record: person-9", e.Message);
    }

    [Fact]
    public void AnImportReportsAndItsRecordsAreFoundAfterTheRestart()
    {
        using var host = Fixtures.StartedHost(Fixtures.NewFolder());
        var report = host.ImportMailboxExport(Fixtures.Mailbox(), Fixtures.Owner, Fixtures.Owner);
        Assert.Contains("2 message(s) read", report);
        Assert.Equal(1, host.Search("ticket", "", "analytic")["count"]!.GetValue<int>());
        // Both mails match invoice, through the subject Invoice question and its Re: reply.
        Assert.Equal(2, host.Search("activity", "invoice", "analytic")["count"]!.GetValue<int>());
    }

    [Fact]
    public void ABadFolderThrowsTheScriptsComplaintAndTheServerAnswersAgain()
    {
        using var host = Fixtures.StartedHost(Fixtures.NewFolder());
        var e = Assert.Throws<InvalidOperationException>(() =>
            host.ImportMailboxExport(Path.Combine(Fixtures.NewFolder(), "missing"), "mailbox", Fixtures.Owner));
        Assert.Contains("no such folder", e.Message);
        // After the failed import, the same host still answers a search, and an empty query with
        // an empty kind finds nothing.
        Assert.Equal(0, host.Search("", "", "analytic")["count"]!.GetValue<int>());
    }

    [Fact]
    public async Task ScriptsAndAServerThatWriteMuchToStderrStillAnswer()
    {
        // Python's verbose mode logs every place each import looks, more than a pipe holds.
        Environment.SetEnvironmentVariable("PYTHONVERBOSE", "2");
        // Five empty folders on PYTHONPATH multiply the places each import looks, which makes the
        // verbose log larger still. Child processes started after this inherit both variables.
        Environment.SetEnvironmentVariable("PYTHONPATH",
            string.Join(Path.PathSeparator.ToString(), Enumerable.Range(0, 5).Select(_ => Fixtures.NewFolder())));
        try
        {
            // Runs on another thread so that a host stuck on a full pipe can be timed out after 60
            // seconds instead of blocking the test.
            var run = Task.Run(() =>
            {
                using var host = Fixtures.StartedHost(Fixtures.NewFolder());
                host.ImportMailboxExport(Fixtures.Mailbox(), Fixtures.Owner, Fixtures.Owner);
                return host.Search("ticket", "", "analytic")["count"]!.GetValue<int>();
            });
            Assert.True(await Task.WhenAny(run, Task.Delay(60000)) == run, "the host hung on a full stderr pipe");
            Assert.Equal(1, await run);
        }
        finally
        {
            // Cleared in finally so that processes started by later tests do not inherit the noisy
            // settings.
            Environment.SetEnvironmentVariable("PYTHONVERBOSE", null);
            Environment.SetEnvironmentVariable("PYTHONPATH", null);
        }
    }

    [Fact]
    public void DraftsFromAMissingStoreAreEmpty()
    {
        // No EnsureFirstRun happens here, so no store file exists and the result is an empty list
        // rather than an error.
        Assert.Empty(new ServerHost(Fixtures.NewFolder()).DraftsFromStore());
    }
}
