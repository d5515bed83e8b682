using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using Xunit;

// The configuration is static and shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalvaTro.Tests
{
    /// <summary>
    /// Copies of the sample files in a temporary folder, the configuration each test starts from,
    /// and the stored history read back from a stamped file.
    /// </summary>
    static class Samples
    {
        public const string WordHeaderId = "renvovoDlpWmHp2024";

        public static string Copy(string name, string newName = null)
        {
            string folder = Path.Combine(Path.GetTempPath(), "RalvaTro.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, newName ?? name);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name), path);
            return path;
        }

        /// <summary>
        /// Default attributes with all four file types on, changed by the test.
        /// </summary>
        public static void Configure(Action<WatermarkAttributes> change = null)
        {
            WatermarkAttributes attributes = new WatermarkAttributes();
            attributes.SetWaterMarkFileTypes(IDocumentWatermark.WATERMARK_FLAG_WORD | IDocumentWatermark.WATERMARK_FLAG_EXCEL |
                                             IDocumentWatermark.WATERMARK_FLAG_PPT | IDocumentWatermark.WATERMARK_FLAG_PDF);
            change?.Invoke(attributes);
            DocumentWatermark.SetWatermarkAttributes(attributes);
        }

        public static void SetCustomText(WatermarkAttributes attributes, string text)
        {
            attributes.SetCustomWatermarkText(text);
            attributes.SetWaterMarkDisplayTextFlags(attributes.GetWaterMarkDisplayTextFlags() | IDocumentWatermark.WATERMARK_FLAG_CUSTOM_TEXT);
            attributes.SetWatermarkCheckFlags(attributes.GetwatermarkCheckFlags() | IDocumentWatermark.WATERMARK_FLAG_CUSTOM_TEXT);
        }

        /// <summary>
        /// Checks, stamps and checks again, as the example does, and expects a first stamp.
        /// </summary>
        public static void StampFresh(string path, FileTypeEnum fileType)
        {
            IDocumentWatermark watermark = new DocumentWatermark();
            Assert.Equal(ErrorCodeEnum.ERROR_QHWM_NOT_WATERMARKED, watermark.IsWatermarkedDocument(path, fileType));
            Assert.Equal(ErrorCodeEnum.ERROR_QHWM_SUCCESS, watermark.WatermarkDocument(path, fileType));
            Assert.Equal(ErrorCodeEnum.ERROR_QHWM_ALREADY_WATERMARKED_ON_SAME_MAC, watermark.IsWatermarkedDocument(path, fileType));
        }

        public static ErrorCodeEnum Stamp(string path, FileTypeEnum fileType)
        {
            return new DocumentWatermark().WatermarkDocument(path, fileType);
        }

        /// <summary>
        /// The stored WaterMark records of a Word, Excel or PowerPoint file, oldest first.
        /// </summary>
        public static XElement[] History(string path, FileTypeEnum fileType)
        {
            string data = "";
            using (Stream stream = File.OpenRead(path))
            {
                switch (fileType)
                {
                    case FileTypeEnum.Word:
                        using (WordprocessingDocument doc = WordprocessingDocument.Open(stream, false))
                            Assert.True(WatermarkHelper.GetExtendedData(doc.MainDocumentPart.GetPartById(WordHeaderId), ref data));
                        break;
                    case FileTypeEnum.Excel:
                        using (SpreadsheetDocument doc = SpreadsheetDocument.Open(stream, false))
                            Assert.True(WatermarkHelper.GetExtendedData(doc.WorkbookPart, ref data));
                        break;
                    default:
                        using (PresentationDocument doc = PresentationDocument.Open(stream, false))
                            Assert.True(WatermarkHelper.GetExtendedData(doc.PresentationPart, ref data));
                        break;
                }
            }
            return XDocument.Parse(data).Root.Elements("WaterMark").ToArray();
        }

        /// <summary>
        /// The visible text of the Word watermark.
        /// </summary>
        public static string WordText(string path)
        {
            using (WordprocessingDocument doc = WordprocessingDocument.Open(path, false))
            {
                HeaderPart header = (HeaderPart)doc.MainDocumentPart.GetPartById(WordHeaderId);
                return header.Header.Descendants<DocumentFormat.OpenXml.Vml.TextPath>().Last().String.Value;
            }
        }

        /// <summary>
        /// The visible text of the PowerPoint watermark on the first slide's layout.
        /// </summary>
        public static string PowerpointText(string path)
        {
            using (PresentationDocument doc = PresentationDocument.Open(path, false))
            {
                return MarkedShape(doc.PresentationPart.SlideParts.First().SlideLayoutPart).TextBody.InnerText;
            }
        }

        /// <summary>
        /// The one watermark shape of a layout, found by its identifier attribute.
        /// </summary>
        public static DocumentFormat.OpenXml.Presentation.Shape MarkedShape(SlideLayoutPart layout)
        {
            return layout.SlideLayout.Descendants<DocumentFormat.OpenXml.Presentation.Shape>()
                .Single(shape => shape.GetAttributes().Any(a => a.LocalName == "Name" && a.Value == "renvovoDlpShapeName2024"));
        }
    }
}
