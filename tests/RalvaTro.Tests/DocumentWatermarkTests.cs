/*
 * Drives DocumentWatermark end to end on copies of sample Word, Excel, PowerPoint and PDF files,
 * and inspects the results with the Open XML SDK and PdfSharp. Each test installs the shared
 * static configuration through Samples.Configure before stamping or checking a fresh copy. It then
 * reads back the stored history records or the visible parts: the Word header text, the Excel
 * header picture, the PowerPoint layout shape, or the PDF page images and Info dictionary. Several
 * tests edit the file between stamps to set up a case, such as a record from another MAC or a
 * picture linked only from its drawing.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;
using Sheet = DocumentFormat.OpenXml.Spreadsheet;
using Word = DocumentFormat.OpenXml.Wordprocessing;

namespace RalvaTro.Tests
{
    /// <summary>
    /// One test for each thing a caller does, through DocumentWatermark as a caller uses it.
    /// </summary>
    public class DocumentWatermarkTests
    {
        /// <summary>
        /// Beyond a clean check-stamp-check cycle, the one stored record must name this host and
        /// user, and the MAC, IP and time stamp it saved must all appear in the visible header
        /// text, so record and text agree.
        /// </summary>
        [Fact]
        public void WordFileIsStampedWithThisMachinesText()
        {
            Samples.Configure();
            string path = Samples.Copy("sample.docx");

            Samples.StampFresh(path, FileTypeEnum.Word);

            XElement record = Samples.History(path, FileTypeEnum.Word).Single();
            Assert.Equal(Dns.GetHostName(), (string)record.Element("Host"));
            Assert.Equal(System.Environment.UserName, (string)record.Element("UserName"));
            string text = Samples.WordText(path);
            Assert.Contains((string)record.Element("MAC"), text);
            Assert.Contains((string)record.Element("IP"), text);
            Assert.Contains((string)record.Element("TS"), text);
        }

        /// <summary>
        /// The sample workbook has two sheets, and each must end up with the header code
        /// "&amp;C&amp;G" (a picture in the centre section) plus both links to the image: a direct
        /// picture part and a VML header drawing holding exactly one image.
        /// </summary>
        [Fact]
        public void ExcelFileCarriesTheHeaderPictureOnEverySheet()
        {
            Samples.Configure();
            string path = Samples.Copy("sample.xlsx");

            Samples.StampFresh(path, FileTypeEnum.Excel);

            Assert.Equal(Dns.GetHostName(), (string)Samples.History(path, FileTypeEnum.Excel).Single().Element("Host"));
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(path, false))
            {
                Assert.Equal(2, doc.WorkbookPart.WorksheetParts.Count());
                foreach (WorksheetPart sheet in doc.WorkbookPart.WorksheetParts)
                {
                    Assert.Equal("&C&G", sheet.Worksheet.GetFirstChild<Sheet.HeaderFooter>().OddHeader.Text);
                    string pictureId = sheet.Worksheet.GetFirstChild<Sheet.Picture>().Id;
                    Assert.IsType<ImagePart>(sheet.GetPartById(pictureId));
                    string drawingId = sheet.Worksheet.GetFirstChild<Sheet.LegacyDrawingHeaderFooter>().Id;
                    Assert.Single(((VmlDrawingPart)sheet.GetPartById(drawingId)).ImageParts);
                }
            }
        }

        /// <summary>
        /// A section properties element is appended first, so the stamp must reuse an existing
        /// section; the header reference has to become its first child, since WordprocessingML puts
        /// headerReference ahead of the page size.
        /// </summary>
        [Fact]
        public void WordHeaderReferenceComesFirstInAnExistingSection()
        {
            Samples.Configure();
            string path = Samples.Copy("sample.docx");
            using (WordprocessingDocument doc = WordprocessingDocument.Open(path, true))
                doc.MainDocumentPart.Document.Body.Append(new Word.SectionProperties(new Word.PageSize { Width = 11906U, Height = 16838U }));

            Assert.Equal(ErrorCodeEnum.ERROR_QHWM_SUCCESS, Samples.Stamp(path, FileTypeEnum.Word));

            using (WordprocessingDocument doc = WordprocessingDocument.Open(path, false))
                Assert.IsType<Word.HeaderReference>(doc.MainDocumentPart.Document.Body.GetFirstChild<Word.SectionProperties>().FirstChild);
        }

        /// <summary>
        /// Each sheet gets rowBreaks, webPublishItems and an empty tableParts before stamping. The
        /// expected order shows where the new elements must land to keep SpreadsheetML child order:
        /// headerFooter after sheetData and before rowBreaks, then legacyDrawingHF and picture
        /// after rowBreaks and before webPublishItems and tableParts.
        /// </summary>
        [Fact]
        public void ExcelHeaderGoesInSchemaOrderAmongPageBreaksAndTables()
        {
            Samples.Configure();
            string path = Samples.Copy("sample.xlsx");
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(path, true))
                foreach (WorksheetPart sheet in doc.WorkbookPart.WorksheetParts)
                    sheet.Worksheet.Append(
                        new Sheet.RowBreaks(new Sheet.Break { Id = 5U, Max = 16383U, ManualPageBreak = true }) { Count = 1U, ManualBreakCount = 1U },
                        new Sheet.WebPublishItems(new Sheet.WebPublishItem { Id = 1U, DivId = "d1", SourceType = Sheet.WebSourceValues.Sheet, DestinationFile = "page.htm" }) { Count = 1U },
                        new Sheet.TableParts { Count = 0U });

            Assert.Equal(ErrorCodeEnum.ERROR_QHWM_SUCCESS, Samples.Stamp(path, FileTypeEnum.Excel));

            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(path, false))
                foreach (WorksheetPart sheet in doc.WorkbookPart.WorksheetParts)
                    Assert.Equal(new[] { "sheetData", "headerFooter", "rowBreaks", "legacyDrawingHF", "picture", "webPublishItems", "tableParts" },
                        sheet.Worksheet.ChildElements.Select(element => element.LocalName));
        }

        /// <summary>
        /// After a first stamp, each sheet loses its picture element and the part with id
        /// "renvovoDlpWmImg2024", leaving the VML drawing as the only route. A second stamp must
        /// find and replace that drawing instead of adding another, so each sheet ends with a
        /// single VML drawing part.
        /// </summary>
        [Fact]
        public void ExcelHeaderPictureLinkedOnlyFromItsDrawingIsReplaced()
        {
            Samples.Configure();
            string path = Samples.Copy("sample.xlsx");
            Samples.Stamp(path, FileTypeEnum.Excel);
            // As Excel links a header picture: from the VML drawing alone.
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(path, true))
                foreach (WorksheetPart sheet in doc.WorkbookPart.WorksheetParts)
                {
                    sheet.Worksheet.RemoveAllChildren<Sheet.Picture>();
                    sheet.DeletePart("renvovoDlpWmImg2024");
                }

            Assert.Equal(ErrorCodeEnum.ERROR_QHWM_SUCCESS, Samples.Stamp(path, FileTypeEnum.Excel));

            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(path, false))
                foreach (WorksheetPart sheet in doc.WorkbookPart.WorksheetParts)
                    Assert.Single(sheet.VmlDrawingParts);
        }

        /// <summary>
        /// The mark lives on slide layouts rather than slides, so every layout under every master
        /// must hold the named shape, and its text must include the host name.
        /// </summary>
        [Fact]
        public void PowerpointLayoutsCarryTheMarkedShape()
        {
            Samples.Configure();
            string path = Samples.Copy("sample.pptx");

            Samples.StampFresh(path, FileTypeEnum.Powerpoint);

            Assert.Equal(Dns.GetHostName(), (string)Samples.History(path, FileTypeEnum.Powerpoint).Single().Element("Host"));
            using (PresentationDocument doc = PresentationDocument.Open(path, false))
            {
                var layouts = doc.PresentationPart.SlideMasterParts.SelectMany(master => master.SlideLayoutParts).ToList();
                Assert.NotEmpty(layouts);
                foreach (SlideLayoutPart layout in layouts)
                {
                    Assert.Contains(Dns.GetHostName(), Samples.MarkedShape(layout).TextBody.InnerText);
                }
            }
        }

        /// <summary>
        /// The PDF history sits in the Info dictionary under /WaterMarks, one sub-dictionary per
        /// record named /WaterMark1, /WaterMark2 and so on. Each of the two pages must reference at
        /// least one XObject whose resolved dictionary has /Subtype /Image.
        /// </summary>
        [Fact]
        public void PdfPagesDrawTheImageAndInfoKeepsTheHistory()
        {
            Samples.Configure();
            string path = Samples.Copy("sample.pdf");

            Samples.StampFresh(path, FileTypeEnum.PDF);

            using (PdfDocument doc = PdfReader.Open(path, PdfDocumentOpenMode.Import))
            {
                PdfDictionary history = doc.Info.Elements.GetDictionary("/WaterMarks");
                Assert.Equal(Dns.GetHostName(), history.Elements.GetDictionary("/WaterMark1").Elements.GetString("/Host"));
                Assert.Equal(2, doc.PageCount);
                foreach (PdfPage page in doc.Pages)
                {
                    PdfDictionary xObjects = page.Resources.Elements.GetDictionary("/XObject");
                    Assert.Contains(xObjects.Elements.Values, item =>
                        ((item as PdfSharp.Pdf.Advanced.PdfReference)?.Value as PdfDictionary)?.Elements.GetName("/Subtype") == "/Image");
                }
            }
        }

        /// <summary>
        /// Both storage forms are covered: the Word history, XML text kept on the header part
        /// through GetExtendedData and SetExtendedData, and the PDF Info record. Changing only the
        /// stored MAC to a different value must make the check answer DIFF_MAC.
        /// </summary>
        [Fact]
        public void StampsOfAnotherMachineAnswerDiffMac()
        {
            Samples.Configure();
            IDocumentWatermark watermark = new DocumentWatermark();

            string word = Samples.Copy("sample.docx");
            Samples.Stamp(word, FileTypeEnum.Word);
            using (WordprocessingDocument doc = WordprocessingDocument.Open(word, true))
            {
                OpenXmlPart header = doc.MainDocumentPart.GetPartById(Samples.WordHeaderId);
                string data = "";
                WatermarkHelper.GetExtendedData(header, ref data);
                XDocument history = XDocument.Parse(data);
                // Last() picks the newest record, since records are stored oldest first.
                history.Root.Elements("WaterMark").Last().Element("MAC").Value = "0A0B0C0D0E0F";
                WatermarkHelper.SetExtendedData(header, history.ToString());
            }
            Assert.Equal(ErrorCodeEnum.ERROR_QHWM_ALREADY_WATERMARKED_ON_DIFF_MAC, watermark.IsWatermarkedDocument(word, FileTypeEnum.Word));

            string pdf = Samples.Copy("sample.pdf");
            Samples.Stamp(pdf, FileTypeEnum.PDF);
            using (PdfDocument doc = PdfReader.Open(pdf, PdfDocumentOpenMode.Modify))
            {
                PdfDictionary record = doc.Info.Elements.GetDictionary("/WaterMarks").Elements.GetDictionary("/WaterMark1");
                record.Elements["/MAC"] = new PdfString("0A0B0C0D0E0F");
                doc.Save(pdf);
            }
            Assert.Equal(ErrorCodeEnum.ERROR_QHWM_ALREADY_WATERMARKED_ON_DIFF_MAC, watermark.IsWatermarkedDocument(pdf, FileTypeEnum.PDF));
        }

        /// <summary>
        /// A second stamp from the same machine with unchanged settings adds no record: the history
        /// keeps exactly one, and its time stamp is rewritten. The 1.1 second sleep lets the new
        /// stamp differ even when stamps are kept to whole seconds, as GetTimeStamp's format is.
        /// </summary>
        [Fact]
        public void SecondStampOnTheSameMachineRefreshesTheOneRecord()
        {
            Samples.Configure();
            string path = Samples.Copy("sample.xlsx");
            Samples.Stamp(path, FileTypeEnum.Excel);
            string firstStamp = (string)Samples.History(path, FileTypeEnum.Excel).Single().Element("TS");

            Thread.Sleep(1100);
            Assert.Equal(ErrorCodeEnum.ERROR_QHWM_SUCCESS, Samples.Stamp(path, FileTypeEnum.Excel));

            Assert.NotEqual(firstStamp, (string)Samples.History(path, FileTypeEnum.Excel).Single().Element("TS"));
        }

        /// <summary>
        /// Changed custom text makes the second stamp count as new, so a second record is added.
        /// The visible text lists records oldest first on separate lines: it starts with the first
        /// time stamp, has the second after a line break, and ends with the new custom text.
        /// </summary>
        [Fact]
        public void NewCustomTextAddsARecordShownBelowTheEarlierStamp()
        {
            Samples.Configure();
            string path = Samples.Copy("sample.docx");
            Samples.Stamp(path, FileTypeEnum.Word);

            Samples.Configure(a => Samples.SetCustomText(a, "Second"));
            Assert.Equal(ErrorCodeEnum.ERROR_QHWM_SUCCESS, Samples.Stamp(path, FileTypeEnum.Word));

            XElement[] records = Samples.History(path, FileTypeEnum.Word);
            // The first record, stamped without custom text, stores an empty CustomWMString.
            Assert.Equal(new[] { "", "Second" }, records.Select(r => (string)r.Element("CustomWMString")));
            string text = Samples.WordText(path);
            Assert.StartsWith((string)records[0].Element("TS"), text);
            Assert.Contains("\n" + (string)records[1].Element("TS") + " ", text);
            Assert.EndsWith(" Second", text);
        }

        /// <summary>
        /// Stamping with First, Second, Second makes the repeat only refresh the last record,
        /// leaving two. With the visibility count at 3, the earlier First record is still shown in
        /// both Word and PowerPoint.
        /// </summary>
        [Theory]
        [InlineData("sample.docx", FileTypeEnum.Word)]
        [InlineData("sample.pptx", FileTypeEnum.Powerpoint)]
        public void RefreshOnTheSameMachineKeepsTheEarlierStampsInView(string sample, FileTypeEnum fileType)
        {
            string path = Samples.Copy(sample);
            foreach (string text in new[] { "First", "Second", "Second" })
            {
                Samples.Configure(a => { a.SetVisibilityCount(3); Samples.SetCustomText(a, text); });
                Assert.Equal(ErrorCodeEnum.ERROR_QHWM_SUCCESS, Samples.Stamp(path, fileType));
            }

            Assert.Equal(2, Samples.History(path, fileType).Length);
            Assert.Contains("First", fileType == FileTypeEnum.Word ? Samples.WordText(path) : Samples.PowerpointText(path));
        }

        [Fact]
        public void PastTheHistoryCountTheOldestGoesAndTheFileStillReadsBack()
        {
            // The oldest record is the longest, so the stored history gets shorter.
            Samples.Configure(a => { a.SetHistoryCount(2); Samples.SetCustomText(a, new string('A', 40)); });
            // With a cap of 2, the third stamp drops the record holding forty A characters,
            // leaving T2 and T3; the final check shows the rewritten, shorter history still parses
            // and matches this machine.
            string path = Samples.Copy("sample.pptx");
            Samples.Stamp(path, FileTypeEnum.Powerpoint);
            foreach (string text in new[] { "T2", "T3" })
            {
                Samples.Configure(a => { a.SetHistoryCount(2); Samples.SetCustomText(a, text); });
                Assert.Equal(ErrorCodeEnum.ERROR_QHWM_SUCCESS, Samples.Stamp(path, FileTypeEnum.Powerpoint));
            }

            Assert.Equal(new[] { "T2", "T3" }, Samples.History(path, FileTypeEnum.Powerpoint).Select(r => (string)r.Element("CustomWMString")));
            Assert.Equal(ErrorCodeEnum.ERROR_QHWM_ALREADY_WATERMARKED_ON_SAME_MAC,
                new DocumentWatermark().IsWatermarkedDocument(path, FileTypeEnum.Powerpoint));
        }

        /// <summary>
        /// PDF keeps the same cap, but records are dictionary keys, so after A is dropped the
        /// remaining two are renumbered /WaterMark1 and /WaterMark2 rather than keeping 2 and 3.
        /// </summary>
        [Fact]
        public void PdfHistoryPastTheHistoryCountDropsTheOldest()
        {
            string path = Samples.Copy("sample.pdf");
            foreach (string text in new[] { "A", "B", "C" })
            {
                Samples.Configure(a => { a.SetHistoryCount(2); Samples.SetCustomText(a, text); });
                Assert.Equal(ErrorCodeEnum.ERROR_QHWM_SUCCESS, Samples.Stamp(path, FileTypeEnum.PDF));
            }

            using (PdfDocument doc = PdfReader.Open(path, PdfDocumentOpenMode.Import))
            {
                PdfDictionary history = doc.Info.Elements.GetDictionary("/WaterMarks");
                Assert.Equal(new[] { "/WaterMark1", "/WaterMark2" }, history.Elements.Keys);
                Assert.Equal(new[] { "B", "C" }, history.Elements.Keys.Select(key => history.Elements.GetDictionary(key).Elements.GetString("/CustomWMString")));
            }
            Assert.Equal(ErrorCodeEnum.ERROR_QHWM_ALREADY_WATERMARKED_ON_SAME_MAC, new DocumentWatermark().IsWatermarkedDocument(path, FileTypeEnum.PDF));
        }

        /// <summary>
        /// A cut of 100 and a line of 200 keep the host name whole, so with only the host and
        /// custom-text bits set the text is exactly the host, one space, and the custom text.
        /// </summary>
        [Fact]
        public void DisplayFlagsAndCustomTextDecideTheText()
        {
            Samples.Configure(a =>
            {
                a.SetWaterMarkFieldTruncateValue(100);
                a.SetWaterMarkBreakLineMaxSize(200);
                a.SetCustomWatermarkText("Confidential");
                a.SetWaterMarkDisplayTextFlags(IDocumentWatermark.WATERMARK_FLAG_HOSTNAME | IDocumentWatermark.WATERMARK_FLAG_CUSTOM_TEXT);
            });
            string path = Samples.Copy("sample.docx");

            Samples.Stamp(path, FileTypeEnum.Word);

            Assert.Equal(Dns.GetHostName() + " Confidential", Samples.WordText(path));
        }

        /// <summary>
        /// The file-type mask is reset to the class default, 0x07, which lacks PDF, so stamping a
        /// PDF answers INTERNAL and the bytes must be identical afterwards.
        /// </summary>
        [Fact]
        public void FileTypeTurnedOffIsRefusedAndLeftUnchanged()
        {
            Samples.Configure(a => a.SetWaterMarkFileTypes(new WatermarkAttributes().GetWaterMarkFileTypes()));
            string path = Samples.Copy("sample.pdf");
            byte[] before = File.ReadAllBytes(path);

            Assert.Equal(ErrorCodeEnum.ERROR_QHWM_INTERNAL, Samples.Stamp(path, FileTypeEnum.PDF));
            Assert.Equal(before, File.ReadAllBytes(path));
        }

        /// <summary>
        /// A file named report.tmp is passed over: stamping reports SUCCESS yet writes nothing, and
        /// the check answers FILE_TYPE_NOT_ALLOWED.
        /// </summary>
        [Fact]
        public void TemporaryFileIsSkipped()
        {
            Samples.Configure();
            string path = Samples.Copy("sample.docx", "report.tmp");
            byte[] before = File.ReadAllBytes(path);

            Assert.Equal(ErrorCodeEnum.ERROR_QHWM_SUCCESS, Samples.Stamp(path, FileTypeEnum.Word));
            Assert.Equal(before, File.ReadAllBytes(path));
            Assert.Equal(ErrorCodeEnum.ERROR_QHWM_FILE_TYPE_NOT_ALLOWED, new DocumentWatermark().IsWatermarkedDocument(path, FileTypeEnum.Word));
        }

        /// <summary>
        /// A zero-byte file is not a readable package; the stamp reports INTERNAL instead of
        /// letting an exception escape.
        /// </summary>
        [Fact]
        public void EmptyFileAnswersInternal()
        {
            Samples.Configure();
            string path = Samples.Copy("sample.docx");
            File.WriteAllBytes(path, new byte[0]);

            Assert.Equal(ErrorCodeEnum.ERROR_QHWM_INTERNAL, Samples.Stamp(path, FileTypeEnum.Word));
        }
    }
}
