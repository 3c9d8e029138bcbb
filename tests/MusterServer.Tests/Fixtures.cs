/*
 * Supplies fresh temp data folders, a two-message mail export and a host that has gone through
 * first run and been started. Parallel test runs are off for the whole assembly, because tests
 * change the working directory, environment variables and the clipboard.
 */
using MusterServerClient;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MusterServer.Tests;

/// <summary>New data folders and a small mailbox export for the tests.</summary>
internal static class Fixtures
{
    /// <summary>
    /// Used both as the mailbox label and as the owner in imports, and as the sender and recipient
    /// in the mails.
    /// </summary>
    public const string Owner = "support@pelra.test";

    public static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "muster-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Ann opens a ticket and the owner answers it.</summary>
    public static string Mailbox()
    {
        var dir = NewFolder();
        File.WriteAllText(Path.Combine(dir, "1.eml"), "Message-ID: <a1@acme.test>\nFrom: Ann Lee <ann@acme.test>\n" +
            $"To: {Owner}\nSubject: Invoice question\nDate: Mon, 07 Dec 2026 09:00:00 +0000\n\nMy invoice 42 is wrong.\n");
        // The reply points back to Ann's Message-ID through In-Reply-To, so the two mails form one
        // thread.
        File.WriteAllText(Path.Combine(dir, "2.eml"), $"Message-ID: <b1@pelra.test>\nFrom: {Owner}\nTo: ann@acme.test\n" +
            "Subject: Re: Invoice question\nIn-Reply-To: <a1@acme.test>\nDate: Mon, 07 Dec 2026 10:00:00 +0000\n\nOn it.\n");
        return dir;
    }

    public static ServerHost StartedHost(string dataDir)
    {
        var host = new ServerHost(dataDir);
        // First run comes before Start; ServerHostTests shows that first run is what creates the
        // store file.
        host.EnsureFirstRun();
        host.Start();
        return host;
    }
}
