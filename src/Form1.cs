/*
 * Builds the main window: one browser control fills the form and opens the login view at
 * LocalData.baseLocalURL. The nested request handler gives each resource request a new
 * CustomResourceRequestHandler.
 */
using System.Windows.Forms;
using CefSharp;
using CefSharp.Handler;
using CefSharp.WinForms;

namespace VelroTo
{
    /// <summary>
    /// Main window: the browser on the start view, every request going through CustomResourceRequestHandler.
    /// </summary>
    public class Form1 : Form
    {
        public Form1()
        {
            Text = "Spiral Reader";
            Width = 1024;
            Height = 768;
            Controls.Add(new ChromiumWebBrowser(LocalData.baseLocalURL + "view/?v=login.html")
            {
                Dock = DockStyle.Fill,
                RequestHandler = new LocalRequestHandler()
            });
        }

        class LocalRequestHandler : RequestHandler
        {
            protected override IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
            {
                // This is called for every request the browser makes, so each one gets its own
                // handler instance.
                return new CustomResourceRequestHandler();
            }
        }
    }
}
