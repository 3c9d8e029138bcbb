// Stand-in for Microsoft.Web.WebView2 (the Edge WebView2 control), which needs Windows and the Edge
// runtime and cannot run under Mono. Only the members MainForm uses. It keeps the page it was
// navigated to and the last script it ran; CapturePreviewAsync renders both in Debian's headless
// Chromium. PostMessageFromPage stands for the page's window.chrome.webview.postMessage.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2CapturePreviewImageFormat { Png }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// CreateAsync here ignores both folder arguments and always returns a new environment,
        /// unlike WebView2, which uses them to find the browser runtime and the user data folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
            => Task.FromResult(new CoreWebView2Environment());
    }

    public class CoreWebView2
    {
        private readonly Control _owner;
        internal CoreWebView2(Control owner) => _owner = owner;

        public string Html { get; internal set; } = "";
        public string LastScript { get; private set; }
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>As the page's window.chrome.webview.postMessage would.</summary>
        public void PostMessageFromPage(string webMessageAsJson)
            => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(webMessageAsJson));

        // There is no live page to deliver to, and the page registers no message listener.
        public void PostWebMessageAsJson(string webMessageAsJson) { }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            LastScript = javaScript;
            // The script is only stored here, never run, and the result is always the JSON text
            // null, unlike WebView2, which runs the script in the page and returns its result as
            // JSON.
            return Task.FromResult("null");
        }

        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            var dir = Path.Combine(Path.GetTempPath(), "webview2-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "profile"));
            try
            {
                var page = Path.Combine(dir, "page.html");
                var png = Path.Combine(dir, "shot.png");
                File.WriteAllText(page, Html + "<script>" + LastScript + "</script>");
                var psi = new ProcessStartInfo("chromium",
                    "--headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking" +
                    " --disable-component-update --disable-sync" +
                    $" \"--user-data-dir={Path.Combine(dir, "profile")}\" --window-size={_owner.Width},{_owner.Height}" +
                    $" \"--screenshot={png}\" \"{new Uri(page).AbsoluteUri}\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                await Task.Run(() =>
                {
                    using var p = Process.Start(psi);
                    p.StandardOutput.ReadToEndAsync();
                    p.StandardError.ReadToEnd();
                    p.WaitForExit();
                });
                if (!File.Exists(png)) throw new InvalidOperationException("chromium wrote no screenshot");
                using (var shot = File.OpenRead(png)) await shot.CopyToAsync(imageStream);
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch { }
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// This stub ignores the environment argument and creates the core at once on the first
        /// call.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        public void NavigateToString(string htmlContent) => CoreWebView2.Html = htmlContent;
    }
}
