// Stand-in for Microsoft Edge WebView2, which exists only on Windows: the members that Reported uses,
// handing the work on to Debian's Chromium, headless, driven through PuppeteerSharp
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using PuppeteerSharp;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PreferredColorScheme { Light = 1 }
    public enum CoreWebView2HostResourceAccessKind { Deny }
    public enum CoreWebView2CapturePreviewImageFormat { Png }

    public class CoreWebView2Environment
    {
        internal string UserDataFolder { get; private set; }

        /// <summary>
        /// This stub ignores browserExecutableFolder and always starts /usr/bin/chromium, unlike
        /// WebView2, which uses that folder to find its runtime.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }
    }

    /// <summary>
    /// Setting PreferredColorScheme only stores the value in this stub; in WebView2 it changes the
    /// prefers-color-scheme that pages see.
    /// </summary>
    public class CoreWebView2Profile
    {
        public CoreWebView2PreferredColorScheme PreferredColorScheme { get; set; }
    }

    /// <summary>
    /// These settings are only stored in this stub and change nothing in Chromium, whereas WebView2
    /// applies each of them to the browser.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }

    public class CoreWebView2
    {
        // What WebView2 gives every document before its own scripts run
        private const string Bridge = @"window.chrome = window.chrome || {};
window.chrome.webview = {
    listeners: [],
    postMessage: function (o) { window.reportedPost(JSON.stringify(o)); },
    addEventListener: function (type, f) { if (type == 'message') this.listeners.push(f); },
    deliver: function (o) { this.listeners.forEach(function (f) { f({ data: o }); }); }
};";

        private readonly Control control;
        private readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private bool served;

        internal readonly IPage Page;

        public CoreWebView2Profile Profile { get; } = new CoreWebView2Profile();
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        private CoreWebView2(Control control, IPage page)
        {
            this.control = control;
            Page = page;
        }

        internal static async Task<CoreWebView2> StartAsync(Control control, IPage page)
        {
            CoreWebView2 core = new CoreWebView2(control, page);
            await page.ExposeFunctionAsync<string, bool>("reportedPost", delegate(string json)
            {
                core.Raise(core.WebMessageReceived, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = json });
                return true;
            });
            await page.EvaluateExpressionOnNewDocumentAsync(Bridge);
            await page.SetRequestInterceptionAsync(true);
            page.Request += core.OnRequest;
            page.Response += delegate(object s, ResponseCreatedEventArgs e)
            {
                if (e.Response.Request.IsNavigationRequest && e.Response.Frame == page.MainFrame) core.served = e.Response.Ok;
            };
            page.Load += delegate
            {
                core.Raise(core.NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = core.served });
            };
            // The address of a new window is known only as it is asked for; the window itself is not kept
            ((CDPSession)page.Client).MessageReceived += delegate(object s, MessageEventArgs e)
            {
                if (e.MessageID != "Page.windowOpen") return;
                core.Raise(core.NewWindowRequested,
                    new CoreWebView2NewWindowRequestedEventArgs { Uri = e.MessageData.GetProperty("url").GetString() });
            };
            // This stub closes every popup whatever a NewWindowRequested handler sets in Handled;
            // in WebView2 the new window opens unless Handled is set to true.
            page.Popup += async delegate(object s, PuppeteerSharp.PopupEventArgs e) { await e.PopupPage.CloseAsync(); };
            return core;
        }

        // Events are raised on the control's UI thread, as WebView2 does
        private void Raise<T>(EventHandler<T> handler, T args)
        {
            if (handler != null) control.BeginInvoke(handler, this, args);
        }

        /// <summary>
        /// The access kind is ignored in this stub, while WebView2 uses it to decide whether other
        /// origins may load from the mapped host.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            folders[hostName] = folderPath;
        }

        public void Navigate(string uri)
        {
            Page.GoToAsync(uri);
        }

        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            return await Page.EvaluateFunctionAsync<string>("s => JSON.stringify((0, eval)(s))", javaScript) ?? "null";
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Page.EvaluateExpressionAsync("window.chrome.webview.deliver(" + webMessageAsJson + ")");
        }

        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            byte[] png = await Page.ScreenshotDataAsync();
            await imageStream.WriteAsync(png, 0, png.Length);
        }

        private async void OnRequest(object sender, RequestEventArgs e)
        {
            IRequest request = e.Request;
            try
            {
                if (request.IsNavigationRequest && request.Frame == Page.MainFrame)
                {
                    served = false;
                    CoreWebView2NavigationStartingEventArgs args = new CoreWebView2NavigationStartingEventArgs { Uri = request.Url };
                    control.Invoke((Action)delegate { NavigationStarting?.Invoke(this, args); });
                    if (args.Cancel)
                    {
                        await request.AbortAsync(RequestAbortErrorCode.Aborted);
                        return;
                    }
                }
                Uri uri = new Uri(request.Url);
                string folder;
                if (!folders.TryGetValue(uri.Host, out folder))
                {
                    await request.ContinueAsync();
                    return;
                }
                string file = Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/'));
                await request.RespondAsync(File.Exists(file)
                    ? new ResponseData { Status = HttpStatusCode.OK, BodyData = File.ReadAllBytes(file), ContentType = MimeMapping.GetMimeMapping(file) }
                    : new ResponseData { Status = HttpStatusCode.NotFound });
            }
            catch (PuppeteerException) { } // the page went on before the answer
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private IBrowser browser;

        /// <summary>
        /// DefaultBackgroundColor and ZoomFactor are only stored in this stub, and the headless
        /// Chromium draws nothing into the control, whereas WebView2 renders the page with this
        /// colour and zoom.
        /// </summary>
        public Color DefaultBackgroundColor { get; set; }
        public double ZoomFactor { get; set; } = 1;
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Uri Source => CoreWebView2 == null ? null : new Uri(CoreWebView2.Page.Url);

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            browser = await Puppeteer.LaunchAsync(new LaunchOptions
            {
                ExecutablePath = "/usr/bin/chromium",
                Headless = true,
                UserDataDir = environment?.UserDataFolder,
                DefaultViewport = new ViewPortOptions { Width = Width, Height = Height },
                Args = new[] { "--no-sandbox", "--disable-gpu", "--no-first-run", "--disable-background-networking",
                    "--disable-component-update", "--disable-sync" }
            });
            IPage[] pages = await browser.PagesAsync();
            CoreWebView2 = await CoreWebView2.StartAsync(this, pages.Length > 0 ? pages[0] : await browser.NewPageAsync());
        }

        protected override void Dispose(bool disposing)
        {
            // Chromium ends with the window
            if (disposing && browser != null) Task.Run(() => browser.CloseAsync()).Wait(5000);
            base.Dispose(disposing);
        }
    }
}
