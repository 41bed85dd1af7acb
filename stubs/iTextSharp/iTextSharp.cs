// Stand-in for iTextSharp and its XMLWorker (not served here): the members PDFHelper calls; HTML is read into paragraphs and tables and written with PDFsharp. CSS is read and not applied.
using System.Collections.Generic;
using System.IO;
using iTextSharp.text;
using iTextSharp.tool.xml.pipeline.end;

namespace iTextSharp.text
{
    public interface IElement
    {
    }

    public class Rectangle
    {
        public Rectangle(float width, float height)
        {
            Width = width;
            Height = height;
        }

        public float Width { get; }
        public float Height { get; }

        public Rectangle Rotate()
        {
            return new Rectangle(Height, Width);
        }
    }

    public static class PageSize
    {
        public static Rectangle A4
        {
            get { return new Rectangle(595, 842); }
        }
    }

    public static class FontFactory
    {
        public static void RegisterDirectories()
        {
            DejaVuFontResolver.Register();
        }
    }

    public class Document
    {
        private readonly Rectangle _pageSize;
        private readonly float _left, _right, _top, _bottom;
        private readonly List<IElement> _elements = new List<IElement>();
        internal Stream Output;

        public Document(Rectangle pageSize, float marginLeft, float marginRight, float marginTop, float marginBottom)
        {
            _pageSize = pageSize;
            _left = marginLeft;
            _right = marginRight;
            _top = marginTop;
            _bottom = marginBottom;
        }

        public void Open()
        {
            _elements.Clear();
        }

        public bool Add(IElement element)
        {
            _elements.Add(element);
            return true;
        }

        // Writes the added elements to the writer's stream, which stays open.
        public void Close()
        {
            if (Output != null)
                PdfLayout.Write(_elements, _pageSize, _left, _right, _top, _bottom, Output);
        }
    }

    public class HTMLWorker
    {
        private readonly Document _document;

        public HTMLWorker(Document document)
        {
            _document = document;
        }

        public void Parse(TextReader reader)
        {
            HtmlBlocks.Parse(reader.ReadToEnd()).ForEach(e => _document.Add(e));
        }
    }
}

namespace iTextSharp.text.pdf
{
    public class PdfWriter
    {
        public static PdfWriter GetInstance(Document document, Stream os)
        {
            // Only records the stream for Document.Close, and nothing is written before then,
            // whereas the real writer starts the PDF once the document opens.
            document.Output = os;
            return new PdfWriter();
        }
    }
}

namespace iTextSharp.tool.xml
{
    public abstract class AbstractPipeline
    {
        private readonly AbstractPipeline _next;

        protected AbstractPipeline(AbstractPipeline next)
        {
            _next = next;
        }

        /// <summary>
        /// Only locates the element list: each pipeline defers to the next until an
        /// ElementHandlerPipeline, so a chain must end in one, while the real pipelines process the
        /// tags on the way.
        /// </summary>
        internal virtual ElementList Elements
        {
            get { return _next.Elements; }
        }
    }

    public class XMLWorker
    {
        internal readonly AbstractPipeline Pipeline;

        public XMLWorker(AbstractPipeline pipeline, bool parseHtml)
        {
            Pipeline = pipeline;
        }
    }

    public static class XMLWorkerHelper
    {
        public static string GetCSS(Stream cssStream)
        {
            using (var reader = new StreamReader(cssStream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}

namespace iTextSharp.tool.xml.css
{
    public class StyleAttrCSSResolver
    {
        public void AddCss(string css)
        {
        }
    }
}

namespace iTextSharp.tool.xml.html
{
    public static class Tags
    {
        /// <summary>
        /// Returns null where iTextSharp returns its default HTML tag processor factory.
        /// </summary>
        public static object GetHtmlTagProcessorFactory()
        {
            return null;
        }
    }
}

namespace iTextSharp.tool.xml.parser
{
    public class XMLParser
    {
        private readonly XMLWorker _worker;

        public XMLParser(XMLWorker worker)
        {
            _worker = worker;
        }

        public void Parse(TextReader reader)
        {
            _worker.Pipeline.Elements.AddRange(HtmlBlocks.Parse(reader.ReadToEnd()));
        }
    }
}

namespace iTextSharp.tool.xml.pipeline.css
{
    public class CssResolverPipeline : AbstractPipeline
    {
        public CssResolverPipeline(iTextSharp.tool.xml.css.StyleAttrCSSResolver cssResolver, AbstractPipeline next) : base(next)
        {
        }
    }
}

namespace iTextSharp.tool.xml.pipeline.html
{
    public class HtmlPipelineContext
    {
        public HtmlPipelineContext(object cssAppliers)
        {
        }

        public void SetTagFactory(object factory)
        {
        }
    }

    public class HtmlPipeline : AbstractPipeline
    {
        public HtmlPipeline(HtmlPipelineContext context, AbstractPipeline next) : base(next)
        {
        }
    }
}

namespace iTextSharp.tool.xml.pipeline.end
{
    public class ElementList : List<IElement>
    {
    }

    public class ElementHandlerPipeline : AbstractPipeline
    {
        private readonly ElementList _elements;

        public ElementHandlerPipeline(ElementList elements, AbstractPipeline next) : base(next)
        {
            _elements = elements;
        }

        internal override ElementList Elements
        {
            get { return _elements; }
        }
    }
}
