// Stands in for the Microsoft Edge WebView2 runtime, which exists only on Windows: ../host.js shows
// the page in Debian's Chromium, and these classes talk to it in lines of JSON.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { DenyCors }

    public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }

    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message, Exception inner) : base(message, inner) { }
    }

    public class CoreWebView2Settings
    {
        // Kept only: Chromium's own status bubble cannot be turned off from outside.
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2Environment
    {
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly Dictionary<int, TaskCompletionSource<object>> pending = new Dictionary<int, TaskCompletionSource<object>>();
        private Process host;
        private StreamWriter input;
        private int lastId;
        // Raises an event of host.js and returns the answer it waits for (Cancel or Handled).
        internal Func<Dictionary<string, object>, bool> Received = delegate { return false; };

        public string BrowserVersionString { get; private set; }

        // The stand-in loads no native loader, so the folder is not used.
        public static void SetLoaderDllFolderPath(string folderPath) { }

        /// <summary>
        /// A null browser folder makes this stub start /usr/bin/chromium, while WebView2 then uses
        /// the installed Evergreen runtime; a failure to start Node.js or Chromium is thrown here
        /// as WebView2RuntimeNotFoundException, which WebView2 itself throws only when no runtime
        /// is found.
        /// </summary>
        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            // The assembly is loaded from bytes and has no location, so host.js is found beside its source.
            string script = Path.Combine(Path.GetDirectoryName(SourceFile()), "..", "host.js");
            var environment = new CoreWebView2Environment();
            try
            {
                environment.host = Process.Start(new ProcessStartInfo("node", "\"" + script + "\"")
                {
                    UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8,
                });
            }
            catch (Exception ex)
            {
                throw new WebView2RuntimeNotFoundException("Node.js could not be started.", ex);
            }
            environment.input = new StreamWriter(environment.host.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
            environment.ReadAsync();
            try
            {
                environment.BrowserVersionString = (string)await environment.Send("launch", new
                {
                    profile = userDataFolder,
                    browser = Path.Combine(browserExecutableFolder ?? "/usr/bin", "chromium"),
                });
            }
            catch (Exception ex)
            {
                environment.Close();
                throw new WebView2RuntimeNotFoundException("Chromium could not be started: " + ex.Message, ex);
            }
            return environment;
        }

        private static string SourceFile([CallerFilePath] string path = "") => path;

        internal Task<object> Send(string command, object args = null)
        {
            var reply = new TaskCompletionSource<object>();
            pending[++lastId] = reply;
            input.WriteLine(json.Serialize(new { id = lastId, cmd = command, args }));
            return reply.Task;
        }

        // Lines are read on the thread that created the environment, so events and replies arrive there.
        private async void ReadAsync()
        {
            string line;
            while ((line = await host.StandardOutput.ReadLineAsync()) != null)
            {
                var message = json.Deserialize<Dictionary<string, object>>(line);
                object id, ask, error, result;
                if (message.TryGetValue("id", out id))
                {
                    var reply = pending[(int)id];
                    pending.Remove((int)id);
                    if (message.TryGetValue("error", out error)) reply.SetException(new InvalidOperationException((string)error));
                    else reply.SetResult(message.TryGetValue("result", out result) ? result : null);
                }
                else if (message.TryGetValue("ask", out ask)) input.WriteLine(json.Serialize(new { reply = ask, value = Received(message) }));
                else Received(message);
            }
            foreach (var reply in pending.Values) reply.TrySetException(new InvalidOperationException("The browser has closed."));
            pending.Clear();
        }

        // Closing its input ends host.js, which closes Chromium and so saves the profile.
        internal void Close()
        {
            input.Close();
            host.WaitForExit(10000);
        }
    }

    public class CoreWebView2
    {
        internal CoreWebView2(CoreWebView2Environment environment)
        {
            Environment = environment;
            environment.Received = Raise;
        }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>
        /// This stub ignores the access kind, unlike WebView2, which applies it to cross-origin
        /// requests for files under the mapped host name.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
            Environment.Send("map", new { host = hostName, folder = Path.GetFullPath(folderPath) });

        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) =>
            (string)await Environment.Send("script", javaScript);

        public void Navigate(string uri) => Environment.Send("navigate", uri);

        public void Reload() => Environment.Send("reload");

        public async Task<string> ExecuteScriptAsync(string javaScript) => (string)await Environment.Send("eval", javaScript);

        private bool Raise(Dictionary<string, object> message)
        {
            switch ((string)message["event"])
            {
                case "starting":
                    var starting = new CoreWebView2NavigationStartingEventArgs { Uri = (string)message["uri"] };
                    NavigationStarting?.Invoke(this, starting);
                    return starting.Cancel;
                case "window":
                    var window = new CoreWebView2NewWindowRequestedEventArgs();
                    NewWindowRequested?.Invoke(this, window);
                    return window.Handled;
                case "message":
                    WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs
                    {
                        Source = (string)message["source"], WebMessageAsJson = (string)message["json"],
                    });
                    return false;
                default:
                    NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs
                    {
                        IsSuccess = (bool)message["ok"],
                        WebErrorStatus = (CoreWebView2WebErrorStatus)Enum.Parse(typeof(CoreWebView2WebErrorStatus), (string)message["status"]),
                    });
                    return false;
            }
        }
    }
}
