using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MusterServer.Core;

/// <summary>
/// One store per machine, at %LOCALAPPDATA%\PelraNor\Muster\store.json.
/// Pure path functions, no service dependency.
/// </summary>
public static class StorePaths
{
    /// <summary>&lt;localAppData&gt;\PelraNor\Muster</summary>
    public static string DataRoot(string localAppData)
        => Path.Combine(localAppData, "PelraNor", "Muster");

    /// <summary>
    /// Takes DataRoot's result, not the local app data folder itself. The store file sits directly
    /// under that root.
    /// </summary>
    public static string StoreFile(string dataRoot)
        => Path.Combine(dataRoot, "store.json");

    /// <summary>The shared calendar's root, &lt;localAppData&gt;\PelraNor\Muster —
    /// a separate location from DataRoot.</summary>
    public static string CalendarFaceDataRoot(string localAppData)
        => Path.Combine(localAppData, "PelraNor", "Muster");

    /// <summary>
    /// A stable 16-hex-char key for one store file, derived from its absolute path. Every other
    /// per-store name on this type is a pure function of it, so a second copy of the service on
    /// the same machine with a different store takes its own names rather than colliding with
    /// this one's.
    /// </summary>
    public static string InstanceKey(string storeFile)
    {
        // Resolving to the full path first means relative and absolute spellings of one file yield
        // the same key.
        string absolute = Path.GetFullPath(storeFile);
        // Lowercasing before hashing maps paths that differ only in letter case to one key, and so
        // to one mutex and one event name.
        byte[] digest = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(absolute.ToLowerInvariant()));
        // Keeps the first 16 of the 64 uppercase hex characters, that is 8 of the 32 digest bytes.
        // For example, a key of 0123456789ABCDEF gives the mutex name
        // "PelraNorMuster-0123456789ABCDEF".
        return BitConverter.ToString(digest).Replace("-", "").Substring(0, 16);
    }

    /// <summary>The named mutex for one store. Per-store rather than one global name, so two store
    /// instances on one machine never see each other — see <see cref="InstanceKey"/>.</summary>
    public static string MutexName(string storeFile)
        => "PelraNorMuster-" + InstanceKey(storeFile);

    /// <summary>A named event, paired with the mutex, used to ask the running instance to show
    /// itself. Per-store, for the same reason as <see cref="MutexName"/>.</summary>
    public static string ShowEventName(string storeFile)
        => "PelraNorMusterShow-" + InstanceKey(storeFile);
}

/// <summary>The one place a release's surfaced identity lives. <c>Version</c> is the sole place
/// the release number is hand-written.</summary>
public static class VersionInfo
{
    /// <summary>The release number this build surfaces, hand written — bump it per release.</summary>
    public const string Version = "0.2.0";

    /// <summary>The product name, here once rather than retyped in each caller.</summary>
    public const string ProductName = "PelraNor Muster";

    /// <summary>The installer's application folder and display name.</summary>
    public const string InstallName = "PelraNor Muster";

    /// <summary>The legal entity, here once rather than retyped in each caller.</summary>
    public const string Company = "PelraNor Technologies LLC";

    /// <summary>The code-signing disposition line: the build ships unsigned.</summary>
    public const string SigningLine =
        "UNSIGNED build - no code-signing certificate has been applied to this build.";

    /// <summary>The brand tagline.</summary>
    public const string Tagline = "Provenance. Governance. Proof.";

    /// <summary>The proprietary-notice line.</summary>
    public const string ProprietaryLine =
        "© PelraNor Technologies LLC - Proprietary - Company Intellectual Property";
}
