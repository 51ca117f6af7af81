// Stand-in for the EpubSharp library (not served by any registry here): EpubReader.Read and the parts of
// EpubBook that VelroTo reads (container, NCX, manifest and spine), handing the reading on to VersOne.Epub.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using EpubSharp.Format;
using VersOne.Epub.Schema;

namespace EpubSharp
{
    /// <summary>
    /// This EpubBook carries only Format. EpubSharp's own EpubBook also exposes the title, the
    /// authors and the resources.
    /// </summary>
    public class EpubBook
    {
        public EpubFormat Format { get; } = new EpubFormat();
    }

    public static class EpubReader
    {
        public static EpubBook Read(Stream stream, bool leaveOpen)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            if (!leaveOpen) stream.Dispose();
            var book = new EpubBook();
            using (var zip = new ZipArchive(copy, ZipArchiveMode.Read, true))
            using (var container = zip.GetEntry("META-INF/container.xml").Open())
                book.Format.Ocf.RootFilePath = XDocument.Load(container).Descendants()
                    .First(e => e.Name.LocalName == "rootfile").Attribute("full-path").Value;
            copy.Position = 0;
            var schema = VersOne.Epub.EpubReader.ReadBook(copy).Schema;
            var ncx = schema.Epub2Ncx;
            book.Format.Opf.Manifest.Items = schema.Package.Manifest.Items.Select(item => new OpfManifestItem { Id = item.Id, Href = item.Href }).ToList();
            book.Format.Opf.Spine.ItemRefs = schema.Package.Spine.Items.Select(item => new OpfSpineItemRef { IdRef = item.IdRef }).ToList();
            book.Format.Ncx.NavMap.NavPoints = ncx == null ? new List<NcxNavPoint>() : ncx.NavMap.Items.Select(NcxNavPoint.From).ToList();
            return book;
        }
    }
}

namespace EpubSharp.Format
{
    public class EpubFormat
    {
        public OcfDocument Ocf { get; } = new OcfDocument();
        public EpubNcxDocument Ncx { get; } = new EpubNcxDocument();
        public OpfDocument Opf { get; } = new OpfDocument();
    }

    public class OpfDocument
    {
        public OpfManifest Manifest { get; } = new OpfManifest();
        public OpfSpine Spine { get; } = new OpfSpine();
    }

    public class OpfManifest
    {
        public IList<OpfManifestItem> Items { get; internal set; }
    }

    public class OpfManifestItem
    {
        public string Id { get; internal set; }
        public string Href { get; internal set; }
    }

    public class OpfSpine
    {
        public IList<OpfSpineItemRef> ItemRefs { get; internal set; }
    }

    public class OpfSpineItemRef
    {
        public string IdRef { get; internal set; }
    }

    public class OcfDocument
    {
        public string RootFilePath { get; internal set; }
    }

    public class EpubNcxDocument
    {
        public NcxNavMap NavMap { get; } = new NcxNavMap();
    }

    public class NcxNavMap
    {
        public IList<NcxNavPoint> NavPoints { get; internal set; }
    }

    public class NcxNavPoint
    {
        public string NavLabelText { get; private set; }
        public string ContentSrc { get; private set; }
        public IList<NcxNavPoint> NavPoints { get; private set; }

        internal static NcxNavPoint From(Epub2NcxNavigationPoint point) => new NcxNavPoint
        {
            NavLabelText = point.NavigationLabels.FirstOrDefault()?.Text,
            ContentSrc = point.Content.Source,
            NavPoints = point.ChildNavigationPoints.Select(From).ToList()
        };
    }
}
