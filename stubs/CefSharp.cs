// Stand-in for CefSharp (no Chromium can run here): ChromiumWebBrowser is a plain WinForms control that asks its
// RequestHandler for each address it loads, fetches the address over HTTP with the request's headers when the
// resource handler lets it continue, and shows the answer as text.
using System;
using System.Collections.Specialized;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharp
{
    public enum CefReturnValue { Cancel, Continue, ContinueAsync }

    public interface IWebBrowser { }

    public interface IBrowser { }

    public interface IFrame { }

    public interface IRequestCallback { }

    public interface IRequest
    {
        string Url { get; }

        NameValueCollection Headers { get; set; }
    }

    public interface IResourceRequestHandler
    {
        CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback);
    }

    public interface IRequestHandler
    {
        IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling);
    }
}

namespace CefSharp.Handler
{
    public class ResourceRequestHandler : IResourceRequestHandler
    {
        CefReturnValue IResourceRequestHandler.OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
            => OnBeforeResourceLoad(chromiumWebBrowser, browser, frame, request, callback);

        protected virtual CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
            => CefReturnValue.Continue;
    }

    public class RequestHandler : IRequestHandler
    {
        IResourceRequestHandler IRequestHandler.GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
            => GetResourceRequestHandler(chromiumWebBrowser, browser, frame, request, isNavigation, isDownload, requestInitiator, ref disableDefaultHandling);

        protected virtual IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
            => null;
    }
}

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : TextBox, IWebBrowser
    {
        class Request : IRequest
        {
            public string Url { get; set; }

            public NameValueCollection Headers { get; set; } = new NameValueCollection();
        }

        public ChromiumWebBrowser(string address)
        {
            Address = address;
            Multiline = true;
            ReadOnly = true;
            ScrollBars = ScrollBars.Both;
        }

        public string Address { get; private set; }

        public IRequestHandler RequestHandler { get; set; }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Load(Address);
        }

        public void Load(string url)
        {
            Address = url;
            var request = new Request { Url = url };
            bool disableDefaultHandling = false;
            // Only the address itself goes through the handlers here, with null browser, frame and
            // initiator. Chromium in CefSharp also asks for every script, style and image the page
            // loads, and passes real objects.
            var handler = RequestHandler?.GetResourceRequestHandler(this, null, null, request, true, false, null, ref disableDefaultHandling);
            // ContinueAsync is treated as Continue and the callback is null. In CefSharp,
            // ContinueAsync holds the request until the callback is run.
            if (handler != null && handler.OnBeforeResourceLoad(this, null, null, request, null) == CefReturnValue.Cancel)
                return;
            Task.Run(() =>
            {
                string page;
                try
                {
                    using (var client = new WebClient())
                    {
                        client.Headers.Add(request.Headers);
                        client.Encoding = System.Text.Encoding.UTF8;
                        page = client.DownloadString(url);
                    }
                }
                catch (Exception ex) { page = ex.Message; }
                BeginInvoke((Action)(() => Text = page));
            });
        }
    }
}
