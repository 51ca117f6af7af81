/*
 * Turns the files inside an EPUB into pages a browser can show inside a reader frame. Archive
 * paths are resolved against the directory that holds the package (OPF) file. HTML and CSS are
 * rewritten so that each local reference points back to the server as bPath + license + "?f=" +
 * path. HTML pages also get scripts and styles that call functions in the parent frame.
 * GetFirstEpubEntry and GetContentTable parse the book again on each call, and the table of
 * contents is flattened into JSON in reading order. The static bPath prefix is the only shared
 * state.
 */
using EpubSharp;
using EpubSharp.Format;
using HtmlAgilityPack;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace VelroTo
{
    /// <summary>
    /// All members are static, so no per-book state is kept between calls.
    /// </summary>
    public class EpubContent
    {
        /// <summary>
        /// Prefix for every rewritten link. It is read once when the type is initialised, so later
        /// changes to LocalData.baseLocalURL are not seen here.
        /// </summary>
        static string bPath = LocalData.baseLocalURL + "epubview/";
        /// <summary>
        /// Returns the OPF directory inside the archive, e.g. "OEBPS/content.opf" gives "OEBPS". A
        /// package at the archive root gives an empty string.
        /// </summary>
        public static string GetRootEpubPath(EpubBook book)
        {
            return Path.GetDirectoryName(book.Format.Ocf.RootFilePath);
        }
        public static bool IsHtml(string fileName)
        {
            string ext = Path.GetExtension(fileName);
            Console.WriteLine(fileName+"=========="+ext+"<======= extension");
            // The match is a case-sensitive substring test on the extension, so ".XHTML" returns
            // false. A name with no extension gives an empty ext and false.
            if (ext.IndexOf(".html") != -1 || ext.IndexOf(".xhtml") != -1 || ext.IndexOf(".htm") != -1 || ext.IndexOf(".xml") != -1)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public static bool IsCss(string fileName)
        {
            string ext = Path.GetExtension(fileName);
            // Case-sensitive as well, so ".CSS" returns false.
            if (ext.IndexOf(".css") != -1)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Resolves the leading ".." segments of a relative reference against a slash-separated
        /// directory and returns the joined path without a trailing slash. Examples:
        /// "../images/a.png" with "OEBPS/Text" gives "OEBPS/images/a.png", and "../../x.png" with
        /// "A/B/C" gives "A/x.png".
        /// </summary>
        public static string ReplaceRelativePath(string path, string relativepath)
        {
            string cpath = "";
            string filename = Path.GetFileName(path);
            string[] pathsegments;
            string[] relsegments;

            pathsegments = path.Split('/');
            relsegments = relativepath.Split('/');
            // For a ".." at index i, the number of directory names joined is relsegments.Length -
            // 1 - i. For "OEBPS/Text" and i = 0 that is 1, giving "OEBPS". A count of zero yields
            // an empty segment, and a negative count makes string.Join throw
            // ArgumentOutOfRangeException.
            int relsize = relsegments.Length - 2;
            int hparent=0;
            //* cambiar los .. por el path relativo
            for (int i =0; i < pathsegments.Length; i++)
            {
                if (pathsegments[i] == "..")
                {     
                    pathsegments[i] = string.Join("/", relsegments, 0, relsize - i + 1);
                    // hparent counts the ".." segments found.
                    hparent++;
                }
            }
            int hstop = -1;

            // With k ".." segments, segments 0 to k-2 each hold a longer prefix than needed and
            // are skipped. Only segment k-1 carries the resolved directory. With a single "..",
            // nothing is skipped.
            if(hparent>1)
            {
                hstop = hparent - 2;
            }
            for (int i = pathsegments.Length-1; i > hstop; i--)
            {
                cpath = pathsegments[i] + "/" + cpath;
            }
            // Removes the trailing slash that the loop adds after the last segment.
            cpath = cpath.Substring(0, cpath.Length - 1);
            return cpath;
        }
        /// <summary>
        /// Parses an HTML page, rewrites its local links, injects the reader's assets and script
        /// into head, and returns the page re-serialized as UTF-8. fileDirectory is the page's own
        /// directory in the archive and is used to resolve its references. If the page has no head
        /// or body element, the lookups below return null and the prepend or append throws.
        /// </summary>
        public static MemoryStream ProcessHTML(MemoryStream Ostream, string licencia, string ops, string fileDirectory)
        {
            HtmlDocument doc = new HtmlDocument();
            // true lets the parser detect the encoding from a byte-order mark in the stream.
            doc.Load(Ostream,true);

            foreach (HtmlNode node in doc.DocumentNode.Descendants())
            {
                var href = node.Attributes["href"];
                var src = node.Attributes["src"];

                // Values containing http: or https: anywhere, and anchors starting with '#', keep
                // their value. Example: with fileDirectory "OEBPS/Text", "ch2.xhtml#s1" becomes
                // bPath + license + "?f=OEBPS/Text/ch2.xhtml#s1".
                if (href != null)
                {
                    //no hacer nada si es un link externo o es un link interno 
                    if (href.Value.IndexOf("http:") == -1 && href.Value.IndexOf("https:") == -1 && href.Value.IndexOf("#") != 0)
                    {
                        // Any value containing "../" goes through ReplaceRelativePath. Other
                        // values are joined to fileDirectory unchanged.
                        if (href.Value.IndexOf("../") != -1)
                        {
                            href.Value = bPath + licencia + "?f=" + EpubContent.ReplaceRelativePath(href.Value, fileDirectory);
                        }
                        else
                        {
                            href.Value = bPath + licencia + "?f=" + fileDirectory + "/" + href.Value ;
                        }
                    }
                }
                // src follows the href rules, except that a value starting with '#' is rewritten
                // too.
                if (src != null && src.Value.IndexOf("http:") == -1 && src.Value.IndexOf("https:") == -1)
                {
                    if (src.Value.IndexOf("../") != -1)
                    {
                        src.Value = bPath + licencia + "?f=" + EpubContent.ReplaceRelativePath(src.Value, fileDirectory);
                    }
                    else
                    {
                        src.Value = bPath + licencia + "?f=" + fileDirectory + "/" + src.Value;
                    }
                }
            }

            //add lazyload to all images found in the document

            if (doc.DocumentNode.SelectNodes("//img") != null)
            {
                // SelectNodes returns null rather than an empty collection when no img matches,
                // hence the guard above.
                foreach (HtmlNode imagenode in doc.DocumentNode.SelectNodes("//img"))
                {
                    imagenode.Attributes.Add("loading", "lazy");
                }
            }
            string scriptcss;
            // mark.current is the active search hit set by jumpTo. Other mark elements, whether
            // search hits or bookmarks from addmarker, stay yellow.
            scriptcss = "<style>"+
                "body { padding:20px; } "+
                ".highlight {"+
                 "background-color: yellow;"+
                "}"+
                "mark {"+
                "background: yellow;"+
                "}"+
                "mark.current {"+
                "background: orange;"+
                "}"+
                 "</style>";
            // Library scripts use root paths, so they are not routed through the ?f= handler.
            var scriptmark = "<script src=\"/script/mark.min.js\"></script>";
            var scriptjquery = "<script src=\"/script/jquery-3.6.0.min.js\"></script>";
            var scriptdebounce = "<script src=\"/script/debounce.js\"></script>";
            var scriptwithinviewport = "<script src=\"/script/withinviewport.js\"></script>";
            var scriptwithinviewport2 = "<script src=\"/script/jquery.withinviewport.js\"></script>";
            // searchText removes every mark in the body, bookmarks included, then marks the term
            // and jumps to the first hit. nextSearch wraps around: with 3 hits, moving forward
            // from index 2 goes to 0, and moving back from 0 goes to 2. setZoom adds nzoom pixels
            // to the font size of paragraphs and headings on each call.
            string scriptmarcador;
            // The script expects the page to run in a frame whose parent defines activateText,
            // saveLastView, gotoNextFile, gotoPrevFile, preventNext and displaymarcadores.
            // Bookmarks get the class "M" + id + "mrk", which is how goToMarker finds them. After
            // scrolling stops for 1500 ms, it reports the id of the first element in view, or
            // 'noid'. It then requests the next file at the very bottom, unless parent.preventNext
            // is set, in which case it clears the flag. At the very top it requests the previous
            // file.
            scriptmarcador = "<script>" +
                "var content; var results; var currentClass=\"current\";"+
                " var offsetTop=50; var currentIndex=0;"+
                "function goToMarker(id) {" +
                  "$(\".M\" + id + \"mrk\")[0].scrollIntoView(true);" +
                "}"+
                "function addmarker(texto,id) {"+
                  "var instance = new Mark(document.querySelector(\"body\"));"+
                  "instance.mark(texto,{\"separateWordSearch\":false,\"acrossElements\":true,\"accuracy\":\"exactly\",\"className\":\"M\" +id + \"mrk\"});"+
                "}"+
                //check text seletion
                "function getSelectedText() {"+
                    "var text=\'\';"+

                    "if (typeof window.getSelection != 'undefined') {"+
                        "text = window.getSelection().toString();"+
                    "} else if (typeof document.selection != 'undefined' && document.selection.type == 'Text') {"+
                        "text = document.selection.createRange().text;"+
                    "}"+
                    " return text;"+
                "}"+
            "function setZoom(nzoom) {"+
               "var $affectedElements = $(\"p, h1, h2, h3, h4, h5, h6\");"+
               "$affectedElements.each(function(){"+
                  "var $this = $(this);"+
                  "$this.css( \"font-size\" , parseInt($this.css(\"font-size\"))+nzoom );"+
                "});" +
              "}" +
                "function activateText() {" +
                    "var selectedText = getSelectedText();" +
                    "if (selectedText) {" +
                         "parent.activateText();"+
                    "}"+
               "}"+
                //detect text selection
                " document.onmouseup = activateText;\n" +
                " document.onkeyup = activateText;\n"+
                //mark reading
                "$(window).scroll($.debounce( 1500, true, function(){}));"+
                "$(window).scroll($.debounce( 1500, function(){"+
                    "var isid = false;"+
                    "$(\"*\").withinviewport().each(function() {"+
                        "if($(this)[0].id!=\'\') {"+
                          "parent.saveLastView($(this)[0].id); isid=true;"+
                          "return false;"+
                        "}"+
                    "});" +
                    "if(!isid) {parent.saveLastView('noid');}"+
                    " var scrollHeight = $(document).height();" +
                    " var scrollPosition = $(window).height() + $(window).scrollTop();" +
                    " if ((scrollHeight - scrollPosition) / scrollHeight === 0) {"+
                    " if(!parent.preventNext) {parent.gotoNextFile();} else {parent.preventNext=false;}"+
                    "} else {"+
                    " if ($(window).scrollTop()==0) { parent.gotoPrevFile() }"+
                    "}"+
                "}));"+
                //search functions

                //Jump to result
                "function jumpTo() {"+
                "if (results.length) {"+
                "var position,current = results.eq(currentIndex);"+
                "results.removeClass(currentClass);"+

                "if (current.length) {"+
                    "current.addClass(currentClass);"+
                    "position = current.offset().top - offsetTop;"+
                    "window.scrollTo(0, position);"+
                "}"+
                "}"+
                "}"+
                "function searchText(searchVal) { "+
                "var content = new Mark(document.querySelector(\"body\"));"+
                "content.unmark({done: function() {" +
                    "content.mark(searchVal, {" +
                        "\"separateWordSearch\":false,\"acrossElements\":true,\"accuracy\":\"exactly\",done: function() {" +
                        "console.log(\"done\");" +
                        "results = $(\"body\").find(\"mark\");" +
                        "currentIndex = 0;" +
                        "jumpTo();"+
                    "}" +
                    "});"+
                "}" +
                "});"+
                "}"+
                "function nextSearch(isprev) {"+
                "if (results.length) {"+
                    "if(isprev) {currentIndex = currentIndex - 1;}else {currentIndex = currentIndex + 1;}"+
                    "if (currentIndex < 0) {"+
                        "currentIndex = results.length - 1;"+
                    "}"+
                    "if (currentIndex > results.length - 1) {"+
                        "currentIndex = 0;"+
                    "}"+
                    "jumpTo();"+
                "}"+
                "}"+
               "$(document).ready(function(){ "+
                "parent.saveLastView('forced',window.location.href);  "+
                 "setTimeout(function() { "+
                 "parent.displaymarcadores(); "+
                "},750); "+
                "});"+
                "</script>";
            var head = doc.DocumentNode.SelectSingleNode("//head");
            var viewport = "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">";
            var uikitstyle = "<link rel=\"stylesheet\" href=\"/uikit/css/uikit.min.css\" />";
            var uikitjs = "<script src=\"/uikit/js/uikit.min.js\"></script>";
            var uikiticonjs = "<script src=\"/uikit/js/uikit-icons.min.js\"></script>";
            // PrependChild puts each node first, so head ends up in reverse call order, ahead of
            // the page's own head content: viewport, jQuery, mark.js, the two withinviewport
            // scripts, debounce, the style block, UIkit CSS and scripts, then the inline script.
            // jQuery has to load before the plugins and the inline script because they all use $.
            head.PrependChild(HtmlNode.CreateNode(scriptmarcador));
           
            head.PrependChild(HtmlNode.CreateNode(uikiticonjs));
            head.PrependChild(HtmlNode.CreateNode(uikitjs));
            head.PrependChild(HtmlNode.CreateNode(uikitstyle));

            head.PrependChild(HtmlNode.CreateNode(scriptcss));

            head.PrependChild(HtmlNode.CreateNode(scriptdebounce));
            head.PrependChild(HtmlNode.CreateNode(scriptwithinviewport2));
            head.PrependChild(HtmlNode.CreateNode(scriptwithinviewport));
            head.PrependChild(HtmlNode.CreateNode(scriptmark));
            head.PrependChild(HtmlNode.CreateNode(scriptjquery));
            head.PrependChild(HtmlNode.CreateNode(viewport));
            var body = doc.DocumentNode.SelectSingleNode("//body");

            var space = "<div style=\"display:table; width:100%;height:200px; min-height:200px;border-bottom:1px dotted #d5d5d5;\">&nbsp;</div>";

            // The spacer makes the document extend 200px past the last content before the
            // bottom-of-page check in the scroll handler can succeed.
            body.AppendChild(HtmlNode.CreateNode(space));
            var newdoc = doc.DocumentNode.OuterHtml;

            // The stream is returned at position 0 so callers can read or copy it without
            // rewinding.
            return new MemoryStream(Encoding.UTF8.GetBytes(newdoc)) { Position = 0 };
        }

        /// <summary>
        /// Rewrites url(...) references in a stylesheet using the same rules as the links in
        /// ProcessHTML. Only the text between the first "(" and the first ")" of a line is changed,
        /// so a second url() on that line, or a value split across lines, is left as it is. Quotes
        /// are dropped from the rewritten value.
        /// </summary>
        public static MemoryStream ProcessCss(MemoryStream Ostream, string licencia, string ops, string fileDirectory)
        {
            // Reading starts at the stream's current position.
            StreamReader oreader = new StreamReader(Ostream);
            string line;
            StringBuilder oStringBuilder = new StringBuilder();
            while ((line = oreader.ReadLine()) != null)
            {
                // The whole line is skipped if http: or https: appears anywhere in it, even
                // outside the url.
                if (line.IndexOf("url") != -1 && line.IndexOf("http:") == -1 && line.IndexOf("https:") == -1)
                {
                    var indexp = line.IndexOf("(");
                    var indexf = line.IndexOf(")");
                    string fileorigin = "";
                    if (indexp != -1 && indexf != -1)
                    {
                        fileorigin = line.Substring(indexp + 1, indexf - indexp - 1);
                        fileorigin = fileorigin.Replace("\"", "").Replace("'", "");
                      
                        if (fileorigin.IndexOf("../") != -1)
                        {
                            fileorigin = bPath + licencia + "?f=" + EpubContent.ReplaceRelativePath(fileorigin, fileDirectory);
                        }
                        else
                        {
                            fileorigin = bPath + licencia + "?f=" + fileDirectory + "/" + fileorigin;
                        }
                        // Example: url("../fonts/a.ttf") in a sheet under "OEBPS/Styles" becomes
                        // url(bPath + license + "?f=OEBPS/fonts/a.ttf").
                        line = line.Substring(0, indexp + 1) + fileorigin + line.Substring(indexf);
                    }
                }
                // AppendLine ends every line with Environment.NewLine, so the original line
                // endings are not kept.
                oStringBuilder.AppendLine(line);
            }
            string processedmemory = oStringBuilder.ToString();
            Console.WriteLine(processedmemory);
            return new MemoryStream(Encoding.UTF8.GetBytes(processedmemory)) { Position = 0 };
        }
        //gets the inside root path of a epub
        public static string GetOPS(MemoryStream streamEpubFile)
        {
            // Parses the whole archive only to read where the OPF file sits.
            EpubBook epubBook = EpubReader.Read(streamEpubFile, true);
            return EpubContent.GetRootEpubPath(epubBook);
        }
        /// <summary>
        /// Returns the first reading file as an archive path. It uses the first table-of-contents
        /// entry if an NCX with nav points exists, otherwise the manifest Href of the first spine
        /// item. A fragment in the NCX source is kept. First throws InvalidOperationException if
        /// the spine is empty or its first idref has no manifest item.
        /// </summary>
        public static string GetFirstEpubEntry(string licencia)
        {
            EpubBook book = EpubReader.Read(LocalData.GetBookFile(licencia, "dcf"), true);
            string roots = EpubContent.GetRootEpubPath(book);
            EpubNcxDocument ncxDocument = book.Format.Ncx;

            //get the first point of  table de contents, or the first of the spine where there is none
            string v = ncxDocument?.NavMap.NavPoints.OfType<NcxNavPoint>().FirstOrDefault()?.ContentSrc
                ?? book.Format.Opf.Manifest.Items.First(item => item.Id == book.Format.Opf.Spine.ItemRefs.First().IdRef).Href;
            // When the OPF is at the archive root, roots is empty and the result starts with "/".
            return roots + "/" + v;
        }

        /// <summary>
        /// Flattens the NCX tree depth-first into a JSON list in which orderid is the entry's
        /// position in reading order. For example, chapter 1 with sections 1.1 and 1.2, followed by
        /// chapter 2, gives orderids 0, 1, 2, 3. A book without an NCX leaves ncxDocument null, and
        /// the next line throws.
        /// </summary>
        public static string GetContentTable(string licencia)
        {
            EpubBook book = EpubReader.Read(LocalData.GetBookFile(licencia, "dcf"), true);
            EpubNcxDocument ncxDocument = book.Format.Ncx;
            var navPoints = ncxDocument.NavMap.NavPoints;
            // Same value that GetRootEpubPath returns.
            string roots = Path.GetDirectoryName(book.Format.Ocf.RootFilePath);

            List<Chapter> chapters = new List<Chapter>();

            foreach (var navpoint in navPoints)
            {
                Chapter achapter = new Chapter();
                // Each parent is added before its children, so orderid follows pre-order.
                achapter.orderid =  chapters.Count;
                achapter.title = navpoint.NavLabelText;
                achapter.filename = roots + "/" + navpoint.ContentSrc;
                chapters.Add(achapter);
                chapters = CreateNodeList(navpoint, chapters,roots);
            }

            string strResultTabla = JsonConvert.SerializeObject(chapters);
            // The JSON envelope is built by hand around the serialized list.
            return "{\"success\":true,\"rs\":" + strResultTabla + "}";
        }
        /// <summary>
        /// Appends the subtree below navpoint to the list it is given and returns that same list.
        /// </summary>
        static List<Chapter> CreateNodeList(NcxNavPoint navpoint, List<Chapter> listChapters, string ops)
        {
            foreach (var navPoint in navpoint.NavPoints)
            {
                Chapter achapter = new Chapter();
                achapter.orderid = listChapters.Count;
                achapter.title = navPoint.NavLabelText;
                achapter.filename = ops + "/" + navPoint.ContentSrc;
                listChapters.Add(achapter);
                listChapters = CreateNodeList(navPoint, listChapters,ops);
            }
            return listChapters;
        }
    }
}
