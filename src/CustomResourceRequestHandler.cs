/*
 * Lets the embedded browser load only URLs under the local base address, adding the DCReaderHeader
 * header that Data's routes check for; every other URL is cancelled.
 */
namespace VelroTo
{

        using System;
        using System.Collections.Specialized;
        using System.Diagnostics;
        using CefSharp;
        using CefSharp.Handler;

        /// <summary>
        /// ResourceRequestHandler to handle files from folder
        /// </summary>
        public class CustomResourceRequestHandler : ResourceRequestHandler
        {

		protected override CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback) {
			
			if (request.Url.StartsWith(LocalData.baseLocalURL)) {
				//Add headers
				NameValueCollection headers = request.Headers;
				headers["DCReaderHeader"] = "JalraTiaHeader";
				request.Headers = headers;
				return CefReturnValue.Continue;
			}
			else {
				Uri target;
				if (Uri.TryCreate(request.Url, UriKind.Absolute, out target)
					&& (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps)) {
					// Absolute http and https links are passed to Process.Start to open outside
					// the browser, while other schemes are simply dropped.
					Process.Start(target.AbsoluteUri);
				}
				return CefReturnValue.Cancel;
			}
		}
	}
}
