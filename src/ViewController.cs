/*
 * Serves an HTML page at GET "/" assembled from query parameters. "v" lists view fragment files
 * that are joined into the body, "s" lists extra scripts added to the head, and "f" becomes a
 * JavaScript variable. GetData parses the query, ConstructHead builds the head with timestamp
 * query suffixes, and ConstructBody reads fragments from the view folder under the assembly path.
 */
using EmbedIO;
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SysNet = System.Net;

namespace VelroTo
{
    class ViewController : EmbedIO.WebApi.WebApiController
    {
        public static String GetCurrentTimeMillis()
        {
            // Milliseconds since the Unix epoch, as text; for example, 1.5 seconds after the epoch
            // gives "1500".
            return ((DateTime.UtcNow.Ticks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerMillisecond).ToString();
        }

        private string ConstructHead(String[] scripts, String filename)
        {
            string head = $"<meta charset=\"utf-8\" />" +
                $"<title>Spiral Reader</title>" +
                $"<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">" +
                $"<link rel=\"stylesheet\" href=\"/uikit/css/uikit.min.css\" />" +
                $"<link rel=\"stylesheet\" href=\"/styles.css?v={GetCurrentTimeMillis()}\" />" +
                $"<script src=\"/uikit/js/uikit.min.js\"></script>"+
                $"<script src=\"/uikit/js/uikit-icons.min.js\"></script>" +
                $"<script src=\"/script/jquery-3.6.0.min.js\"></script>"+
                $"<script src=\"/script/utils.js?v={GetCurrentTimeMillis()}\"></script>";

            foreach (var script in scripts)
            {
                // Script names are HTML-encoded so quotes or angle brackets can't break out of the
                // src attribute.
                head += $"<script src=\"/script/{SysNet.WebUtility.HtmlEncode(script)}?v={GetCurrentTimeMillis()}\"></script>";
            }

            if(filename != "")
                head = head + "<script>" + $"var file={JsonConvert.SerializeObject(filename, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml })};</script>";
            
            return head;
        }

        private string ConstructBody(String[] viewfilename)
        {
            String currentpath = LocalData.GetLocalAssemblyPath() + "\\view\\";

            String all = "";

            String basepath = Path.GetFullPath(currentpath);

            foreach(var htmlfile in viewfilename)
            {
                String fullpath = Path.GetFullPath(currentpath + htmlfile);
                // GetFullPath resolves "..", so a name like "..\x.html" falls outside basepath and
                // is skipped without being read.
                if (!fullpath.StartsWith(basepath, StringComparison.OrdinalIgnoreCase))
                    continue;

                // ReadAllText throws if a listed file does not exist.
                all += System.IO.File.ReadAllText(fullpath);
            }

            return all;
        }

        [EmbedIO.Routing.Route(EmbedIO.HttpVerbs.Get, "/")]
        public async Task GetData()
        {
            var query = HttpContext.Request.QueryString;

            var view = query["v"];

            var filename = "";

            var scriptFiles = new string[] { } ;
            if (query["s"] != null)
            {
                // "a.js,b.js" becomes two entries, and consecutive commas keep empty entries.
                scriptFiles = query["s"].Split(',');
            }

            if (query["f"] != null)
            {
                filename = query["f"];
            }
                
            // Without "v" the body is empty.
            var viewfiles = view != null ? view.Split(',') : new string[] { };

            var output = $"<!DOCTYPE html><head>{ConstructHead(scriptFiles, filename)}</head><body>{ConstructBody(viewfiles)}</body>";

            await HttpContext.SendStringAsync(output, "text/html", System.Text.Encoding.UTF8);
        }
    }
}
