/*
 * Starts a Windows Forms window that shows web content packaged inside the executable through
 * WebView2. Main hooks a resolver that loads the two WebView2 managed libraries from embedded
 * bytes, then calls Run; a startup failure becomes a JSON result file in self-test mode or an
 * error box otherwise. Run hashes the packaged assets and native loader to pick a per-build
 * folder, writes the files there, points WebView2 at the loader and opens the window.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace LotAndBalance
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Registered before Run is called, because Run uses WebView2 types that can only be
            // found through this handler.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedAssembly;
            try
            {
                Run(args);
            }
            catch (Exception exception)
            {
                // Self-test mode needs exactly two arguments, the flag and an output folder; the
                // result file there records passed as false with the full exception text.
                if (args.Length == 2 && args[0] == "--self-test")
                {
                    Directory.CreateDirectory(args[1]);
                    var details = Path.Combine(args[1], "desktop-smoke-test.json");
                    File.WriteAllText(details, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new { passed = false, error = exception.ToString() }));
                    Environment.ExitCode = 1;
                }
                else
                {
                    MessageBox.Show("Lot & Balance could not start.\n\n" + exception.Message, "Lot & Balance", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private static System.Reflection.Assembly ResolveEmbeddedAssembly(object sender, ResolveEventArgs args)
        {
            // Only the simple name is compared, so a request for any version or culture of these
            // libraries is served.
            var name = new System.Reflection.AssemblyName(args.Name).Name;
            if (name != "Microsoft.Web.WebView2.Core" && name != "Microsoft.Web.WebView2.WinForms") return null;
            // A library loaded from bytes is resolved again for each library that needs it; the copy
            // already loaded is returned, so its types stay the same.
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == name) ??
                   System.Reflection.Assembly.Load(ReadResource("Dependencies." + name + ".dll"));
        }

        internal static byte[] ReadResource(string name)
        {
            using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (stream == null) throw new FileNotFoundException("A packaged app resource is missing: " + name);
                using (var memory = new MemoryStream()) { stream.CopyTo(memory); return memory.ToArray(); }
            }
        }

        /// <summary>
        /// Keeping Run out of Main means the WebView2 types are looked up only once Run itself is
        /// compiled, after the resolver is in place.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Run(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var selfTest = args.Length == 2 && args[0] == "--self-test";
            // In self-test mode the given folder replaces the per-user local data folder.
            var root = selfTest
                ? Path.GetFullPath(args[1])
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LotAndBalance");
            Directory.CreateDirectory(root);
            var resources = new[] { "index.html", "styles.css", "engine.js", "app.js" };
            string fingerprint;
            using (var content = new MemoryStream())
            using (var hash = System.Security.Cryptography.SHA256.Create())
            {
                // The four assets and then the loader are concatenated in a fixed order, so a
                // change to any of them gives a different hash.
                foreach (var resource in resources.Concat(new[] { "loader" })) { var data = ReadResource(resource == "loader" ? "Native.WebView2Loader.dll" : "Assets." + resource); content.Write(data, 0, data.Length); }
                // Keeps the first 16 hex digits, which is 8 of the 32 hash bytes, so the folder is
                // named app- followed by 16 characters.
                fingerprint = BitConverter.ToString(hash.ComputeHash(content.ToArray())).Replace("-", "").Substring(0, 16);
            }
            var runtimeRoot = Path.Combine(root, "app-" + fingerprint);
            var contentRoot = Path.Combine(runtimeRoot, "content");
            Directory.CreateDirectory(contentRoot);
            foreach (var resource in resources) WriteResource(Path.Combine(contentRoot, resource), "Assets." + resource);
            WriteResource(Path.Combine(runtimeRoot, "WebView2Loader.dll"), "Native.WebView2Loader.dll");
            // Run sets the loader folder before the window is created.
            Microsoft.Web.WebView2.Core.CoreWebView2Environment.SetLoaderDllFolderPath(runtimeRoot);
            Application.Run(new CalculatorWindow(root, contentRoot, selfTest));
        }

        private static void WriteResource(string destination, string resource)
        {
            var data = ReadResource(resource);
            // A file is written only when it is missing or its bytes differ.
            if (!File.Exists(destination) || !File.ReadAllBytes(destination).SequenceEqual(data)) File.WriteAllBytes(destination, data);
        }
    }
}
