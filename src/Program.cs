using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EmbedIO;
using EmbedIO.WebApi;
using Swan.Logging;

namespace VelroTo
{
    static class Program
    {
        const bool UseFileCache = false;
        [STAThread]
        static void Main()
        {
            // Only the window's browser calls the server, so it listens on localhost alone.
            var url = "http://localhost:8820"; 
            
            LocalData.bindApp = false;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            using (var cancellationTokenSource = new CancellationTokenSource())
            {
                // Both tasks must finish before the token source is disposed, so Main blocks here
                // until the window closes and the server stops.
                Task.WaitAll(new[] {
                    RunWebServerAsync(url, cancellationTokenSource.Token),
                    WaitForUserBreakAsync(() => cancellationTokenSource.Cancel())
                });
            }
        }
        public static string HtmlRootPath
        {
            get { 
                // Static files are served from the "wsv" folder beside the executable, whatever
                // the working directory.
                return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(Program).Assembly.Location), "wsv"); 
            }
        }
        private static WebServer CreateWebServer(string url)
        {

            var server = new EmbedIO.WebServer(o => o
                    .WithUrlPrefix(url)
                    .WithMode(EmbedIO.HttpListenerMode.EmbedIO)
                )
                .WithWebApi("/api", m => m.WithController<Data>())
                .WithWebApi("/view", n=> n.WithController<ViewController>())
                .WithWebApi("/epubview", n => n.WithController<EpubController>())
                .WithStaticFolder("/", HtmlRootPath, false, m => m
                .WithContentCaching(UseFileCache)); // Add static files after other modules to avoid conflicts




            server.StateChanged += (s, e) => $"WebServer New State - {e.NewState}".Info(); 

            return server;
        }

        private static async Task RunWebServerAsync(string url, CancellationToken cancellationToken)
        {

            var server = CreateWebServer(url);
            await server.RunAsync(cancellationToken).ConfigureAwait(false); // start serving the content
        }

        public static async Task WaitForUserBreakAsync(Action cancel)
        {
            // Task.Yield returns control so Main can wait on both tasks; the rest continues on the
            // thread pool, so the window runs on a thread of its own in the STA that WinForms needs.
            await Task.Yield();
            var windowThread = new Thread(() => Application.Run(new Form1()));
            windowThread.SetApartmentState(ApartmentState.STA);
            windowThread.Start();
            windowThread.Join();

            // Cancelling once the window closes stops RunAsync, so Task.WaitAll in Main returns
            // and the process exits.
            cancel();
        }
    }
}
