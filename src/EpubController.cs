/*
 * Serves EPUB content over HTTP. A GET for a license returns the archive file named by the f query
 * value, or the book's first reading file when f is absent.
 */
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using System;
using System.IO;
using System.Threading.Tasks;

namespace VelroTo
{
    class EpubController : WebApiController
    {
        /// <summary>
        /// Requests without the DCReaderHeader header finish without any body being written.
        /// </summary>
        [Route(EmbedIO.HttpVerbs.Get, "/{licencia}")]
        public async Task GetData(string licencia)
        {
            //DCReaderHeader
            if (HttpContext.Request.Headers["DCReaderHeader"] != null)
            {
                var query = HttpContext.Request.QueryString;
                string doc = "";
                if (query["f"] != null)
                {
                    doc = query["f"];
                }
                else
                {
                    doc = EpubContent.GetFirstEpubEntry(licencia);
                }
                for (int i = 0; i < query.Count; i++)
                {
                    Console.WriteLine(query.GetKey(i) + "=====");
                    Console.WriteLine(query.Get(i) + "=====");
                }
                MemoryStream outStream = LocalData.GetEpubContentFile(licencia, "dcf", doc);

                // The content type is picked by a substring test on the path. Only .css and .svg
                // are set here.
                if (doc.IndexOf(".css") != -1)
                {
                    HttpContext.Response.ContentType = "text/css";
                }
                if (doc.IndexOf(".svg") != -1)
                {
                    HttpContext.Response.ContentType = "image/svg+xml";
                }

                // The response stream is unbuffered, with compression allowed.
                using (var output = HttpContext.OpenResponseStream(false, true))
                {
                    await outStream.CopyToAsync(output);
                }
                outStream.Close();
            }
        }
    }

}
