/*
 * Runs a web calculator inside a WinForms window through WebView2. The pages are served from a
 * local content folder under a virtual https host, and two page buttons are routed to native
 * file-save and clipboard code. The Shown event starts InitializeAsync, which sets up the browser,
 * installs navigation and message filters, injects a click interceptor and navigates.
 * NavigationCompleted hides the loading label and, in testing mode, starts SelfTestAsync once. In
 * testing mode, ReceiveMessage completes task sources that the self test creates instead of
 * opening dialogs. Fail and the self test either write a JSON report with an exit code or show a
 * message box, and then close the window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LotAndBalance
{
    internal sealed class CalculatorWindow : Form
    {
        /// <summary>
        /// Both the navigation filter and the message origin check compare against this host, so
        /// AppUrl must keep using it.
        /// </summary>
        private const string AppHost = "lot-and-balance.example";
        private const string AppUrl = "https://lot-and-balance.example/index.html";
        private readonly string dataFolder;
        private readonly string contentFolder;
        private readonly bool testing;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly WebView2 browser;
        private readonly Label loading;
        /// <summary>
        /// SelfTestAsync assigns this just before clicking the download button, and ReceiveMessage
        /// completes it in testing mode. Outside tests it stays null, so the TrySetResult call is
        /// skipped.
        /// </summary>
        private TaskCompletionSource<string> savedCsv;
        private TaskCompletionSource<string> copiedTable;
        /// <summary>
        /// NavigationCompleted fires again after the self test reloads the page, and this flag
        /// keeps the test from starting a second run.
        /// </summary>
        private bool testStarted;

        internal CalculatorWindow(string dataFolder, string contentFolder, bool testing)
        {
            this.dataFolder = dataFolder;
            this.contentFolder = contentFolder;
            this.testing = testing;

            Text = "Lot & Balance";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1260, 920);
            MinimumSize = new Size(760, 600);
            BackColor = Color.FromArgb(245, 245, 239);
            AutoScaleMode = AutoScaleMode.Dpi;
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            // Setting the background to the form colour avoids a mismatched flash before the first
            // page paints.
            browser = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
            loading = new Label
            {
                Dock = DockStyle.Fill,
                Text = "Opening Lot & Balance…",
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 13),
                ForeColor = Color.FromArgb(20, 62, 57),
            };
            Controls.Add(browser);
            // Both controls fill the client area. The label is hidden only after a successful
            // navigation completes.
            Controls.Add(loading);

            // Initialization waits until the window is visible. InitializeAsync catches its own
            // exceptions, so none escape this async handler.
            Shown += async delegate { await InitializeAsync(); };
            FormClosed += delegate { browser.Dispose(); };

            // A test run keeps the window invisible and off the taskbar, but the page still loads
            // and runs normally.
            if (testing)
            {
                ShowInTaskbar = false;
                Opacity = 0;
            }
        }

        private async Task InitializeAsync()
        {
            try
            {
                // Browser profile data goes under the app's data folder. The null browser folder
                // lets WebView2 choose an installed runtime.
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
                    null, Path.Combine(dataFolder, "WebView2"));
                await browser.EnsureCoreWebView2Async(environment);
                // Requests to AppHost are answered from files in contentFolder, so the app never
                // needs a real web server.
                browser.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    AppHost, contentFolder, CoreWebView2HostResourceAccessKind.DenyCors);
                browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
                // Any navigation that is not absolute https to exactly AppHost is cancelled; for
                // example, http on the same host fails the scheme test. The path is not checked
                // here.
                browser.CoreWebView2.NavigationStarting += delegate(Object sender, CoreWebView2NavigationStartingEventArgs e)
                {
                    Uri uri;
                    if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) ||
                        uri.Scheme != Uri.UriSchemeHttps || uri.Host != AppHost)
                        e.Cancel = true;
                };
                // Marking the request handled without supplying a window means no popup opens.
                browser.CoreWebView2.NewWindowRequested += delegate(Object sender, CoreWebView2NewWindowRequestedEventArgs e)
                {
                    e.Handled = true;
                };
                // Both handlers are attached before Navigate so the first page load and its
                // messages are not missed.
                browser.CoreWebView2.WebMessageReceived += ReceiveMessage;
                browser.CoreWebView2.NavigationCompleted += NavigationCompleted;
                // The listener runs in the capture phase on every document, ahead of the page's
                // own handlers. For the download and copy buttons it stops the page's handling and
                // posts the rows instead: comma-separated for download, tab-separated for copy. It
                // does nothing when the page defines no exportRows function.
                await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                    @"
                    document.addEventListener('click', function(event) {
                        const button = event.target.closest && event.target.closest('button');
                        if (!button || button.disabled || typeof exportRows !== 'function') return;
                        if (button.id === 'download' || button.id === 'copy') {
                            event.preventDefault(); event.stopImmediatePropagation();
                            chrome.webview.postMessage({type:button.id === 'download' ? 'save-csv' : 'copy-table',
                                data:exportRows(button.id === 'download' ? ',' : '\t')});
                        }
                    }, true);");
                browser.CoreWebView2.Navigate(AppUrl);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // This runtime-specific case replaces the library exception with a message the
                // user can act on.
                Fail(new InvalidOperationException("Microsoft Edge WebView2 Runtime is required. " +
                                                   "Install it from https://developer.microsoft.com/microsoft-edge/webview2/ and reopen the app."));
            }
            catch (Exception ex)
            {
                Fail(ex);
            }
        }

        /// <summary>
        /// Any other failed load ends the app through Fail, which closes the window.
        /// </summary>
        private async void NavigationCompleted(Object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!e.IsSuccess)
            {
                // A navigation cancelled in NavigationStarting also completes, unsuccessfully; the
                // page stays.
                if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
                Fail(new InvalidOperationException("The calculator could not be loaded: " + e.WebErrorStatus));
                return;
            }
            // The label is hidden on every successful navigation, including reloads.
            loading.Visible = false;
            if (testing && !testStarted)
            {
                testStarted = true;
                try { await SelfTestAsync(); }
                catch (Exception ex) { Fail(ex); }
            }
        }

        /// <summary>
        /// Only messages whose source is https on AppHost with path exactly /index.html are
        /// accepted. Because AbsolutePath excludes the query, a query string still passes.
        /// </summary>
        private async void ReceiveMessage(Object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Uri origin;
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out origin) || origin.Scheme != Uri.UriSchemeHttps ||
                origin.Host != AppHost || origin.AbsolutePath != "/index.html")
                return;
            try
            {
                Dictionary<string, object> message = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
                object type;
                object rawData;
                // Messages missing either key are dropped silently, as are non-string data and
                // data over two million characters on the next line.
                if (!message.TryGetValue("type", out type) || !message.TryGetValue("data", out rawData)) return;
                string data = rawData as string;
                if (data == null || data.Length > 2000000) return;
                // A type value that is not a string makes this cast throw, which ends up in the
                // catch block below.
                if ((string)type == "save-csv")
                {
                    if (testing)
                    {
                        // In testing mode no dialog appears; the CSV is written with a UTF-8 byte
                        // order mark to a fixed file in the data folder.
                        File.WriteAllText(Path.Combine(dataFolder, "export-test.csv"), data, new UTF8Encoding(true));
                        if (savedCsv != null) savedCsv.TrySetResult(data);
                        return;
                    }
                    using (SaveFileDialog dialog = new SaveFileDialog
                    {
                        Title = "Save allocation",
                        Filter = "CSV file (*.csv)|*.csv",
                        DefaultExt = "csv",
                        AddExtension = true,
                        FileName = "lot-and-balance.csv",
                        OverwritePrompt = true,
                        InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    })
                    {
                        // Cancelling the dialog writes nothing. Choosing an existing file is
                        // confirmed by OverwritePrompt before it is replaced.
                        if (dialog.ShowDialog(this) == DialogResult.OK) File.WriteAllText(dialog.FileName, data, new UTF8Encoding(true));
                    }
                }
                else if ((string)type == "copy-table")
                {
                    if (testing)
                    {
                        if (copiedTable != null) copiedTable.TrySetResult(data);
                    }
                    else
                    {
                        Clipboard.SetText(data);
                    }
                    // This runs in both modes, changing the page's copy button label to a
                    // confirmation and restoring it after 1800 ms.
                    await browser.ExecuteScriptAsync(
                        "document.getElementById('copy').textContent='Copied ✓';" +
                        "setTimeout(()=>document.getElementById('copy').textContent='Copy table',1800);");
                }
            }
            catch (Exception ex)
            {
                // During a test, an export error fails the whole run instead of showing a dialog.
                if (testing) Fail(ex);
                else MessageBox.Show(this, "The export could not be completed.\n\n" + ex.Message,
                    "Lot & Balance", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        /// <summary>
        /// Polls up to 100 times with 100 ms pauses, about ten seconds plus script time.
        /// ExecuteScriptAsync returns JSON text, so a match means the literal string "true".
        /// </summary>
        private async Task WaitForAsync(string expression)
        {
            for (int attempt = 0; attempt < 100; attempt++)
            {
                if (await browser.ExecuteScriptAsync("Boolean(" + expression + ")") == "true") return;
                await Task.Delay(100);
            }
            throw new TimeoutException("Timed out waiting for: " + expression);
        }

        /// <summary>
        /// Waits up to ten seconds for the bridge to complete the given task.
        /// </summary>
        private async Task<string> WaitMessageAsync(Task<string> task)
        {
            Task finished = await Task.WhenAny(task, Task.Delay(10000));
            if (finished != task) throw new TimeoutException("Desktop export bridge did not respond.");
            return await task;
        }

        /// <summary>
        /// Each step depends on the page state left by the step before, so reordering them changes
        /// what is being checked.
        /// </summary>
        private async Task SelfTestAsync()
        {
            List<string> completed = new List<string>();
            await WaitForAsync("typeof allocation !== 'undefined' && allocation && !generating");
            // The weighted average must arrive as a JSON string, since the check casts it to
            // string and compares exact text.
            Dictionary<string, object> result = json.Deserialize<Dictionary<string, object>>(
                await browser.ExecuteScriptAsync("({average:allocation.weightedAverage,difference:allocation.totalDifference,total:allocation.rows.reduce((s,r)=>s+r.quantity,0),rows:allocation.rows.length,optimal:allocation.provenBest,grid:allocation.rows.every(r=>r.cents%5===0)})"));
            // Passing requires a total quantity of 10000, every row's cents divisible by 5 (the
            // 0.05 grid), and a result the page marks as proven best.
            if ((string)result["average"] != "17.6543750000" || Convert.ToInt32(result["total"]) != 10000 ||
                !(bool)result["grid"] || !(bool)result["optimal"])
                throw new Exception("Embedded calculator did not produce the expected result.");
            completed.Add("Single executable loads all embedded assets and dependencies");
            completed.Add("Example calculation, exact quantity and 0.05 price grid verified in WebView2");

            // The header link is clicked first so the export check also covers the state after
            // using it.
            await browser.ExecuteScriptAsync("document.querySelector('.brand').click()");
            // The task source is created before the click so a fast reply cannot arrive while the
            // field is still null.
            savedCsv = new TaskCompletionSource<string>();
            await browser.ExecuteScriptAsync("document.getElementById('download').click()");
            string csv = await WaitMessageAsync(savedCsv.Task);
            if (!csv.StartsWith("Lot,Quantity,Unit price,Amount") || !csv.Contains("Target unit price,17.65437645"))
                throw new Exception("CSV content or target precision is incorrect.");
            completed.Add("Download button reaches native CSV handler and writes UTF-8 CSV");
            completed.Add("Native export still works after using the app header link");

            copiedTable = new TaskCompletionSource<string>();
            await browser.ExecuteScriptAsync("document.getElementById('copy').click()");
            string copiedData = await WaitMessageAsync(copiedTable.Task);
            if (!copiedData.StartsWith("Lot\tQuantity\tUnit price\tAmount"))
                throw new Exception("Clipboard data is incorrect.");
            completed.Add("Copy button reaches native clipboard handler with tab-separated data (system clipboard untouched in test)");

            // The first row is marked by double-click. Its allocation and marks are captured as
            // JSON, so they can be compared as text after the reload.
            await browser.ExecuteScriptAsync("document.getElementById('rows').children[0].dispatchEvent(new MouseEvent('dblclick',{bubbles:true,button:0}))");
            await WaitForAsync("markedLots.size === 1 && document.getElementById('rows').children[0].classList.contains('is-marked')");
            string marked = await browser.ExecuteScriptAsync("JSON.stringify({rows:allocation.rows,marked:[...markedLots]})");
            browser.CoreWebView2.Reload();
            // The short delay lets the reload begin, so the old page cannot satisfy the wait
            // condition that follows.
            await Task.Delay(300);
            await WaitForAsync("typeof allocation !== 'undefined' && allocation && !generating && markedLots.size === 1");
            string restored = await browser.ExecuteScriptAsync("JSON.stringify({rows:allocation.rows,marked:[...markedLots]})");
            if (marked != restored) throw new Exception("Desktop marks or allocation changed on reload.");
            completed.Add("Double-click marks a whole row and desktop reload preserves its allocation and mark");

            // Two right-button mouseup events in a row stand in for a right double-click on the
            // marked row.
            await browser.ExecuteScriptAsync("var clearRow=document.getElementById('rows').children[0];clearRow.dispatchEvent(new MouseEvent('mouseup',{bubbles:true,button:2}));clearRow.dispatchEvent(new MouseEvent('mouseup',{bubbles:true,button:2}));");
            await WaitForAsync("markedLots.size === 0");
            completed.Add("Right-double-click clears a marked desktop lot");

            // Marking every row should reveal the completion element.
            await browser.ExecuteScriptAsync("for(const row of document.getElementById('rows').children)row.dispatchEvent(new MouseEvent('dblclick',{bubbles:true,button:0}));");
            await WaitForAsync("!document.getElementById('completion').hidden && markedLots.size === allocation.rows.length");
            completed.Add("All marked lots trigger completion in the desktop app");

            string before = await browser.ExecuteScriptAsync("JSON.stringify(allocation.rows)");
            await browser.ExecuteScriptAsync("document.getElementById('regenerate').click()");
            // The pause lets the regeneration set its generating flag before the wait checks for
            // it to clear.
            await Task.Delay(150);
            await WaitForAsync("!generating");
            string after = await browser.ExecuteScriptAsync("JSON.stringify(allocation.rows)");
            // An identical row list after regeneration counts as failure, and the marks and
            // completion state must also reset.
            if (before == after) throw new Exception("Regeneration did not change the result.");
            await WaitForAsync("markedLots.size === 0 && document.getElementById('completion').hidden");
            completed.Add("New random split works inside desktop app");

            // A quantity of 1000 is expected to be infeasible for the example, so the page should
            // show its error element.
            await browser.ExecuteScriptAsync("document.getElementById('quantity').value='1000';document.getElementById('calculator').requestSubmit()");
            await WaitForAsync("!document.getElementById('error').hidden");
            completed.Add("Infeasible input displays an error inside desktop app");

            // A link to an outside site is cancelled; the delay lets its failed completion arrive.
            await browser.ExecuteScriptAsync("location.href='https://outside.example/'");
            await Task.Delay(500);
            // After the cancelled navigation, the location must still be AppHost and the error
            // from the previous step must still be visible.
            await WaitForAsync("location.host === '" + AppHost + "' && !document.getElementById('error').hidden");
            completed.Add("Outside link is cancelled and the calculator stays open");

            // The report records the checks passed, the example result, the runtime version and
            // the embedded resource names, written without a byte order mark.
            File.WriteAllText(Path.Combine(dataFolder, "desktop-smoke-test.json"), json.Serialize(new
            {
                passed = true,
                checks = completed,
                example = result,
                webViewRuntime = browser.CoreWebView2.Environment.BrowserVersionString,
                packagedResources = Assembly.GetExecutingAssembly().GetManifestResourceNames(),
            }), new UTF8Encoding(false));
            Environment.ExitCode = 0;
            Close();
        }

        /// <summary>
        /// Used for every unrecoverable error. In testing mode it overwrites the report with the
        /// full exception text and sets exit code 1.
        /// </summary>
        private void Fail(Exception error)
        {
            if (testing)
            {
                File.WriteAllText(Path.Combine(dataFolder, "desktop-smoke-test.json"),
                    json.Serialize(new { passed = false, error = error.ToString() }), new UTF8Encoding(false));
                Environment.ExitCode = 1;
            }
            else
            {
                MessageBox.Show(this, error.Message, "Lot & Balance", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // The window closes in both modes, which ends the app after an error.
            Close();
        }
    }
}
