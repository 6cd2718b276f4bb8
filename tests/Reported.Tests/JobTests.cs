/*
 * Runs the program as a separate process for each test, and points it at a fresh temporary data
 * folder through REPORTED_DATA. The test then finds Chromium's DevTools port in that folder and
 * drives the page over a second connection. It checks what the page shows and what the program
 * writes to the folder: pictures, an HTML report and log.txt. Dispose closes the connection, kills
 * the program if it is still running and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PuppeteerSharp;
using Xunit;

namespace ReportedApp.Tests
{
    // Each test starts Reported as a user does, with a data folder of its own, and uses its page through
    // a second connection to the Chromium that the WebView2 stand-in drives
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Root is five folder levels above the folder of the test binaries, and StartScript and
        /// the Reported.exe path in the last test are both found from it.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        private static readonly string StartScript = Path.Combine(Root, "stubs", "start");
        private const string ScanButton = "#pcWeb .appcard .btn";

        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own Guid-named folder,
        /// and the port file and the saved results are looked up under it.
        /// </summary>
        private readonly string data = Path.Combine(Path.GetTempPath(), "reported-" + Guid.NewGuid().ToString("N"));
        private Process app;
        private IBrowser browser;

        private void Start(string file, string arguments, string folder)
        {
            Directory.CreateDirectory(data);
            // UseShellExecute must be false for EnvironmentVariables to reach the started process.
            ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = folder };
            info.EnvironmentVariables["REPORTED_DATA"] = data;
            app = Process.Start(info);
        }

        // The page once the program has answered its 'ready' with the version
        private async Task<IPage> Page()
        {
            string portFile = Path.Combine(data, "WebView", "DevToolsActivePort");
            string port = "";
            // Polls up to 300 times at 100 ms, about 30 seconds; the first line of
            // DevToolsActivePort holds the port, and if the file never appears, port stays empty.
            for (int i = 0; i < 300 && port.Length == 0; i++)
            {
                await Task.Delay(100);
                if (File.Exists(portFile)) port = File.ReadAllText(portFile).Split('\n')[0].Trim();
            }
            browser = await Puppeteer.ConnectAsync(new ConnectOptions { BrowserURL = "http://127.0.0.1:" + port });
            // The first page is the one EnsureCoreWebView2Async hands to the program, because it
            // reuses an existing page before making a new one.
            IPage page = (await browser.PagesAsync()).First();
            await page.WaitForFunctionAsync("() => /Version \\d+\\.\\d+/.test(document.body.innerText)");
            return page;
        }

        private Task Shows(IPage page, string text)
        {
            // The text goes in as an argument rather than being pasted into the script, so quotes
            // in it need no escaping.
            return page.WaitForFunctionAsync("t => document.body.innerText.includes(t)", text);
        }

        public void Dispose()
        {
            browser?.CloseAsync().Wait();
            // This kill covers a test that fails while the program is still open; the folder is
            // deleted last because the program and Chromium write into it, and a delete that fails
            // on files still in use is ignored.
            if (app != null && !app.HasExited) app.Kill();
            try { Directory.Delete(data, true); }
            catch (IOException) { }
        }

        [Fact]
        public async Task StartShowsTheVersion()
        {
            Start(StartScript, "", Root);
            await Page();
        }

        [Fact]
        public async Task OutlookThatIsNotRunningAsksToOpenIt()
        {
            Start(StartScript, "", Root);
            IPage page = await Page();
            // Switches the section by calling the page's own go function rather than clicking
            // through its navigation.
            await page.EvaluateExpressionAsync("go('email')");
            await page.ClickAsync("#email .btn");
            await Shows(page, "Open Outlook, click the email you want checked, then press this again.");
        }

        [Fact]
        public void SelfTestChecksThisPcAndSavesPictures()
        {
            string picture = Path.Combine(data, "s.png");
            Start(StartScript, "--selftest " + picture, Root);
            // WaitForExit returns false after three minutes, so a self-test that does not close by
            // itself fails here.
            Assert.True(app.WaitForExit(3 * 60 * 1000));
            // Besides the given s.png, the run must leave s-start.png and s-pc.png next to it,
            // each one non-empty.
            foreach (string file in new[] { "s-start.png", "s.png", "s-pc.png" })
                Assert.True(new FileInfo(Path.Combine(data, file)).Length > 0, file);
            // Single also fails unless exactly one HTML report was written.
            string report = File.ReadAllText(Directory.GetFiles(Path.Combine(data, "Site", "reports"), "*.html").Single());
            Assert.Contains(Environment.MachineName, report);
            // the registry is not there off Windows: that part says so and the others still come
            Assert.Contains("Programs that start with Windows</b>: could not be read", report);
            Assert.Contains("Free space</b>: read", report);
            Assert.Contains("selftest: message scan", File.ReadAllText(Path.Combine(data, "log.txt")));
        }

        [Fact]
        public async Task CheckWithoutPowerShellSaysSoAndCanBeTriedAgain()
        {
            // Started without stubs/start, so there is no PowerShell in the working folder
            Start("mono", Path.Combine(Root, "src/Reported/bin/Debug/net48/Reported.exe"), Path.GetTempPath());
            IPage page = await Page();
            await page.EvaluateExpressionAsync("go('pc')");
            await page.ClickAsync(ScanButton);
            await Shows(page, "Windows would not let the check run. Nothing on this computer was changed.");
            await page.ClickAsync(ScanButton);
            // Counts log lines containing " scan: ", then waits up to 100 × 100 ms for the second
            // click to be logged. Asserting exactly 2 proves the retry ran and that no extra scan
            // started.
            Func<int> scans = () => File.ReadAllLines(Path.Combine(data, "log.txt")).Count(l => l.Contains(" scan: "));
            for (int i = 0; i < 100 && scans() < 2; i++)
                await Task.Delay(100);
            Assert.Equal(2, scans());
        }
    }
}
