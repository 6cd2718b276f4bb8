/*
 * Hosts a WebView2 view that shows a page copied from the application folder into a per-user data
 * folder and served under a fixed virtual host name, and acts on JSON commands that page posts
 * back. Start runs once the form loads: it creates the browser environment, keeps navigation on
 * that host and wires OnMessage. OnMessage dispatches to Scan, OpenSite, OpenReport or
 * ReadOutlookSelection, and replies reach the page through Post. Scan runs a PowerShell script in
 * the background, reads the JSON file it writes, and navigates to the report it names. When a
 * self-test image path is given, the form drives the page itself, saves screenshots and closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ReportedApp
{
    // The visible part of Reported: HTML pages copied from the application folder, shown in an
    // embedded Edge (WebView2) view
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// The .invalid top-level name cannot resolve on a real network, so requests to it are only
        /// answered by the folder mapping set up in Start.
        /// </summary>
        private const string Host = "app.reported.invalid";
        private const string AllowedSite = "https://";
        /// <summary>
        /// OpenSite accepts this exactly or followed by '?' and a query, so a longer address that
        /// merely starts with it does not pass.
        /// </summary>
        private const string AllowedMail = "mailto:support@pelvibex.com";

        /// <summary>
        /// PNG path for an unattended run, or null; when set, message boxes are skipped and
        /// screenshots are saved beside it.
        /// </summary>
        private readonly string selfTest;
        /// <summary>
        /// Set by Scan before its first await and cleared in its finally, so a second "scan"
        /// command arriving meanwhile is ignored.
        /// </summary>
        private bool scanning;

        private static readonly string AppDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The environment variable wins when set; otherwise the data lives under the user's local
        /// application data folder.
        /// </summary>
        private static readonly string DataDir = Environment.GetEnvironmentVariable("REPORTED_DATA") ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Reported");
        /// <summary>
        /// Root of the virtual host: the page can load only what is placed here, the copied
        /// index.html and the reports subfolder.
        /// </summary>
        private static readonly string SiteDir = Path.Combine(DataDir, "Site");
        private static readonly string ReportDir = Path.Combine(SiteDir, "reports");

        /// <summary>
        /// Length cap raised so a large scan result file or a long Outlook text is not rejected by
        /// the serializer's default limit.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        private readonly WebView2 web = new WebView2
        {
            Dock = DockStyle.Fill,
            DefaultBackgroundColor = Color.FromArgb(247, 250, 251)
        };

        public MainForm(string selfTest)
        {
            this.selfTest = selfTest;
            Text = "Reported";
            BackColor = Color.FromArgb(247, 250, 251);
            StartPosition = FormStartPosition.CenterScreen;

            // 1180x860 at 100% display scale, grown with the display scale but never larger than
            // the working area of the screen the cursor is on
            float scale;
            // At 144 DPI the scale is 1.5, asking for 1770x1290; on a 1920x1040 working area that
            // becomes 1770x960.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                scale = g.DpiX / 96f;
            Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
            ClientSize = new Size(Math.Min((int)(1180f * scale), area.Width - 80),
                Math.Min((int)(860f * scale), area.Height - 80));
            MinimumSize = new Size((int)(760f * scale), (int)(600f * scale));
            // If no icon can be extracted, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); }
            catch { }
            Controls.Add(web);
            // Start runs from Load so the window exists before the browser control is initialised.
            Load += async delegate { await Start(); };
        }

        private async Task Start()
        {
            try
            {
                Directory.CreateDirectory(DataDir);
                // A null browser folder uses the installed runtime; the user data folder sits
                // under DataDir, which must already exist. A missing runtime surfaces as an
                // exception caught below.
                var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(DataDir, "WebView"));
                await web.EnsureCoreWebView2Async(environment);
            }
            catch (Exception ex)
            {
                Log("webview: " + ex.GetType().Name + ": " + ex.Message);
                // Unattended runs close without a message box.
                if (selfTest != null) { Close(); return; }
                MessageBox.Show(this,
                    "Reported needs a free Windows component called Microsoft Edge WebView2, and it is missing on this computer.\n\n" +
                    "Press OK to open Microsoft's download page, install it, then open Reported again.",
                    "Reported", MessageBoxButtons.OK, MessageBoxIcon.Information);
                try { Process.Start("https://go.microsoft.com/fwlink/p/?LinkId=2124703"); } catch { }
                Close();
                return;
            }

            CoreWebView2 core = web.CoreWebView2;
            // Browser behaviour turned off, so the application does not feel like a browser window
            core.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Light;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            web.ZoomFactor = 1.10;
            // The pages are served from a fixed address that maps onto a folder, so there is no "file:" part to find errors in
            Directory.CreateDirectory(ReportDir);
            // Overwritten on every start so the served page always matches the installed copy.
            File.Copy(Path.Combine(AppDir, "ui", "index.html"),
                Path.Combine(SiteDir, "index.html"), true);
            // Deny keeps pages from other origins from loading these files.
            core.SetVirtualHostNameToFolderMapping(Host, SiteDir, CoreWebView2HostResourceAccessKind.Deny);

            core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
            {
                // Anything outside the virtual host is cancelled here and handed to OpenSite,
                // which opens only the allowed prefixes and drops the rest.
                if (!IsOurs(e.Uri)) { e.Cancel = true; OpenSite(e.Uri); }
            };
            core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e)
            {
                // Marked handled so no second window is ever created inside the application.
                e.Handled = true;
                OpenSite(e.Uri);
            };

            core.WebMessageReceived += OnMessage;

            if (selfTest != null)
            {
                // Fires twice in a self-test: first on index.html, where a start screenshot is
                // saved and the scan button is clicked, then on the report page Scan navigates to,
                // where two screenshots are saved and the form closes. The delays give the page
                // time to render.
                core.NavigationCompleted += async delegate(object s, CoreWebView2NavigationCompletedEventArgs e)
                {
                    Log("selftest: page loaded, success=" + e.IsSuccess);
                    await Task.Delay(1800);
                    if (web.Source.AbsolutePath.StartsWith("/reports/", StringComparison.OrdinalIgnoreCase))
                    {
                        await SavePicture(selfTest);
                        await core.ExecuteScriptAsync("go('pc')");
                        await Task.Delay(1200);
                        // For "shot.png" this saves "shot-pc.png".
                        await SavePicture(selfTest.Replace(".png", "-pc.png"));
                        Close();
                    }
                    else
                    {
                        await SavePicture(selfTest.Replace(".png", "-start.png"));
                        await core.ExecuteScriptAsync("go('pc'); document.querySelector('#pcWeb .appcard .btn').click()");
                    }
                };
            }

            core.Navigate("https://" + Host + "/index.html");
        }

        private void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // A message that is not a JSON object, or lacks "cmd", throws during parsing and is
            // logged and dropped; unknown commands fall through and are ignored.
            string cmd = "";
            string arg = "";
            try
            {
                Dictionary<string, object> msg = Json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
                cmd = Convert.ToString(msg["cmd"]);
                arg = msg.ContainsKey("arg") ? Convert.ToString(msg["arg"]) : "";
            }
            catch (Exception ex)
            {
                Log("message: " + ex.Message);
                return;
            }
            if (selfTest != null) Log("selftest: message " + cmd);

            if (cmd == "ready")
            {
                // Build metadata after '+' is dropped, so "1.2.0+abc" is reported as "1.2.0".
                Post(new { type = "version", value = Application.ProductVersion.Split('+')[0] });
                return;
            }
            if (cmd == "open") { OpenSite(arg); return; }
            if (cmd == "report") { OpenReport(arg); return; }
            // Scan sends its own results through Post or navigation, so nothing is returned to
            // this handler.
            if (cmd == "scan" && !scanning) { Scan(); return; }
            if (cmd == "outlook") { Post(ReadOutlookSelection()); return; }
        }

        private async Task Scan()
        {
            scanning = true;
            string jsonFile = Path.Combine(DataDir, "last-check.json");
            try
            {
                Directory.CreateDirectory(ReportDir);
                // Removing the previous result keeps an old file from being read as this run's
                // output.
                if (File.Exists(jsonFile)) File.Delete(jsonFile);

                string script = Path.Combine(AppDir, "scan", "Reported.ps1");
                string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                    "WindowsPowerShell\\v1.0\\powershell.exe");
                ProcessStartInfo info = new ProcessStartInfo(powershell,
                    "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script +
                    "\" -NoOpen -OutDir \"" + ReportDir + "\" -JsonOut \"" + jsonFile + "\"")
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true
                };

                // The process runs on a pool thread so the form stays responsive while the script
                // works.
                string result = await Task.Run(delegate
                {
                    using (Process process = Process.Start(info))
                    {
                        // Empty handlers with asynchronous reads drain both redirected pipes, so
                        // the script cannot stall on a full output buffer.
                        process.OutputDataReceived += delegate { };
                        process.ErrorDataReceived += delegate { };
                        process.BeginOutputReadLine();
                        process.BeginErrorReadLine();
                        // 5 * 60 * 1000 = 300000 ms; on timeout the process is killed and the
                        // TimeoutException is caught below.
                        if (!process.WaitForExit(5 * 60 * 1000))
                        {
                            try { process.Kill(); } catch { }
                            throw new TimeoutException();
                        }
                    }
                    if (!File.Exists(jsonFile)) Log("scan: script finished without results");
                    return File.Exists(jsonFile) ? File.ReadAllText(jsonFile) : null;
                });

                if (string.IsNullOrWhiteSpace(result))
                {
                    Post(new { type = "error", message = "The check ran but did not produce any results. Nothing on this computer was changed." });
                    return;
                }
                Dictionary<string, object> res = Json.Deserialize<Dictionary<string, object>>(result);
                // The script must name an existing report file; only its file name goes into the
                // URL, so it is served from the reports folder under the virtual host.
                string localFile = res.ContainsKey("reportFile") ? Convert.ToString(res["reportFile"]) : "";
                if (localFile.Length == 0 || !File.Exists(localFile))
                {
                    Post(new { type = "error", message = "The check finished but its results could not be opened. Nothing on this computer was changed." });
                    return;
                }

                // The name is escaped for the URL, so "check 1.html" becomes "check%201.html".
                web.CoreWebView2.Navigate("https://" + Host + "/reports/" + Uri.EscapeDataString(Path.GetFileName(localFile)));
            }
            catch (TimeoutException)
            {
                Post(new { type = "error", message = "The check took longer than five minutes, so it was stopped. Nothing on this computer was changed." });
            }
            catch (Exception ex)
            {
                Log("scan: " + ex.GetType().Name + ": " + ex.Message);
                Post(new { type = "error", message = "Windows would not let the check run. Nothing on this computer was changed." });
            }
            finally { scanning = false; }
        }

        /// <summary>
        /// Failures while logging are swallowed; each line carries a sortable local timestamp.
        /// </summary>
        internal static void Log(string line)
        {
            try
            {
                Directory.CreateDirectory(DataDir);
                File.AppendAllText(Path.Combine(DataDir, "log.txt"), DateTime.Now.ToString("s") + " " + line + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Returns the reply Post sends for the "outlook" command: "ok" stays false and "message"
        /// explains why, unless text was read.
        /// </summary>
        internal static Dictionary<string, object> ReadOutlookSelection()
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            result["type"] = "outlook";
            result["ok"] = false;
            object outlook = null;
            // Only attaches to an Outlook instance that is already running; otherwise the call
            // throws and the user is told to open it.
            try { outlook = Marshal.GetActiveObject("Outlook.Application"); }
            catch
            {
                result["message"] = "Open Outlook, click the email you want checked, then press this again. This works with classic Outlook; in the new Outlook, copy the email and paste it here.";
                return result;
            }
            try
            {
                // Late binding, so the build does not depend on an Outlook installation.
                // Dynamic bindings are resolved at run time against whatever Outlook is installed.
                dynamic explorer = ((dynamic)outlook).ActiveExplorer();
                if (explorer == null || explorer.Selection.Count == 0)
                {
                    result["message"] = "Click an email in Outlook first, then press this again.";
                    return result;
                }
                // Outlook collections are 1-based, so this is the first selected item.
                dynamic item = explorer.Selection[1];

                string headers = "";
                string body = "";
                string subject = "";
                string sender = "";
                string address = "";
                // Each property is read on its own so one missing property does not lose the
                // others.
                try { headers = Convert.ToString(item.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x007D001F")); }
                catch { } // bridge messages and some Exchange items do not have this
                try { body = Convert.ToString(item.Body); }
                catch { }
                try { subject = Convert.ToString(item.Subject); }
                catch { }
                try
                {
                    sender = Convert.ToString(item.SenderName);
                    address = Convert.ToString(item.SenderEmailAddress);
                }
                catch { }

                // Without body or headers the item is treated as something other than a readable
                // email.
                if (string.IsNullOrWhiteSpace(body) && string.IsNullOrWhiteSpace(headers))
                {
                    result["message"] = "That item in Outlook is not an email Reported can read. Click a normal email and try again.";
                    return result;
                }
                if (string.IsNullOrWhiteSpace(headers))
                    headers = "From: \"" + sender + "\" <" + address + ">\r\nSubject: " + subject;

                // A blank line separates headers from body, as in a raw message.
                string text = headers.TrimEnd() + "\r\n\r\n" + body;
                // Text is capped at 200,000 characters.
                if (text.Length > 200000) text = text.Substring(0, 200000);

                result["ok"] = true;
                result["text"] = text;
                result["subject"] = subject ?? "";
            }
            catch (Exception ex)
            {
                // Only the exception type is logged, not its message.
                Log("outlook: " + ex.GetType().Name);
                result["message"] = "Outlook would not share that email. Copy the email and paste it here instead.";
            }
            return result;
        }

        private void Post(object message)
        {
            // Requires CoreWebView2 to be initialised, so this must not run before Start has
            // finished creating it.
            web.CoreWebView2.PostWebMessageAsJson(Json.Serialize(message));
        }

        private static bool IsOurs(string uri)
        {
            // The trailing slash keeps a host such as app.reported.invalid.example.com from
            // matching.
            return uri.StartsWith("https://" + Host + "/", StringComparison.OrdinalIgnoreCase);
        }

        private static void OpenSite(string url)
        {
            // Anything that is not the allowed mail address or does not start with the allowed
            // prefix is ignored; shell failures are swallowed.
            if (url == null) return;
            if (url.Equals(AllowedMail, StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith(AllowedMail + "?", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith(AllowedSite, StringComparison.OrdinalIgnoreCase))
            {
                try { Process.Start(url); }
                catch { }
            }
        }

        private static void OpenReport(string path)
        {
            try
            {
                // GetFullPath resolves ".." segments, so a path that escapes the reports folder
                // fails the prefix test; the appended separator also rejects a sibling folder such
                // as "reports2".
                string report = Path.GetFullPath(path);
                if (report.StartsWith(ReportDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                    report.EndsWith(".html", StringComparison.OrdinalIgnoreCase) && File.Exists(report))
                    Process.Start(report);
            }
            catch { }
        }

        private async Task SavePicture(string file)
        {
            try
            {
                // The PNG preview is written to the given file; any failure is only logged so the
                // self-test continues.
                using (FileStream stream = File.Create(file))
                    await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
            }
            catch (Exception ex) { Log("picture: " + ex.Message); }
        }
    }
}
