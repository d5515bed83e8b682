/*
 * Stamps each sheet listed in a spreadsheet package with a picture rendered from watermark text,
 * keeps a history of who watermarked it in the workbook's extended data, and reports whether a
 * file already carries a matching record. AddWatermark first updates the history and builds the
 * visible text. It then strips earlier header/footer drawings from each sheet and renders one
 * shared PNG part against the first sheet. Finally it links that PNG to every sheet three ways: as
 * a direct relationship, as the image of a new VML header/footer drawing shown by an odd header,
 * and as a background Picture element. The three GetPreceedingElement methods keep worksheet
 * children in schema order by finding where each new element must be inserted. All limits and
 * texts come from the shared DocumentWatermark settings, so SetWaterMarkAttribute must be called
 * before the public methods.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;


using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

using System.Xml;

using System.Security.Permissions;


namespace RalvaTro
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets callers in another application domain use an instance
    /// through a remoting proxy rather than a copy.
    /// </summary>
    public class ExcelWatermark : MarshalByRefObject, IWatermark
    {
        /// <summary>
        /// Returning null gives the remoting lease no expiry, so the proxy stays usable until the
        /// application domain unloads.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override Object InitializeLifetimeService()
        {
            return null;
        }


        /// <summary>
        /// Looks up an image part already related to the given sheet under the fixed id, or adds a
        /// new PNG part under that id. Either way, it overwrites the part's content with the
        /// rendered text. AddWatermark passes the first sheet, so the part lives under that sheet
        /// and is then shared by the others.
        /// </summary>
        private static ImagePart CreateImagePart(WorkbookPart workbookPart, Sheet sheet, String watermarkText)
        {

            WorksheetPart worksheetPart = (WorksheetPart)workbookPart.GetPartById(sheet.Id);
            ImagePart imagePart = null;


            try
            {
                // When no relationship has that id, FirstOrDefault returns null and reading
                // OpenXmlPart throws; the empty catch turns that into the not-found case handled
                // just below.
                imagePart = (ImagePart)worksheetPart.Parts.Where(a => a.RelationshipId == "renvovoDlpWmImg2024").FirstOrDefault().OpenXmlPart;
            }
            catch (Exception)
            {
            }
            if (imagePart == null)
            {
                imagePart = worksheetPart.AddNewPart<ImagePart>("image/png", "renvovoDlpWmImg2024");

            }

            worksheetPart.GetIdOfPart(imagePart);
            // The content is rewritten on every call, so a reused part shows the new text instead
            // of the previous image.
            WatermarkHelper.GenerateImagePartContent(imagePart, watermarkText);


            return imagePart;
        }

        /// <summary>
        /// Gives one sheet the shared image, a header drawing that shows it and a background
        /// Picture, all tied to the same fixed relationship id.
        /// </summary>
        private static void CreateWorksheetPart(WorksheetPart part, ImagePart imagePart, String workBookToSheetRelId)
        {
            // Errors from relating the image to this sheet are ignored, so the header and Picture
            // below are still added.
            try {
                part.AddPart(imagePart, "renvovoDlpWmImg2024");
            }
            catch (System.Exception) { }
            AddHeaderImage(part, imagePart);
            String sheetToThePictureRelId = "renvovoDlpWmImg2024";
            // The Picture's r:id must equal the id the image was related under in AddPart above,
            // or the background reference would point at no part.
            GeneratePartContent(part, sheetToThePictureRelId);
        }


        /// <summary>
        /// Removes earlier watermark pieces from one sheet. This covers the images reached through
        /// its VML drawings, every VML drawing part of the sheet, the LegacyDrawingHeaderFooter and
        /// Picture references, and all header and footer content. It must run before
        /// AddHeaderImage, because that method adds a fresh VML part on each call.
        /// </summary>
        private void DeleteParts(WorksheetPart worksheetPart)
        {
            // Images are gathered first so that no part is deleted while the VML relationship
            // collections are still being enumerated.
            List<ImagePart> listOfImagePartsToDelete = new List<ImagePart>();
            foreach (var vmlPart in worksheetPart.GetPartsOfType<VmlDrawingPart>())
            {
                foreach (var partVML in vmlPart.ImageParts)
                {
                    listOfImagePartsToDelete.Add(partVML);
                }
            }

            foreach (var part in listOfImagePartsToDelete)
            {
                // An image linked only from a VML drawing goes with that drawing below.
                if (worksheetPart.ImageParts.Contains(part))
                    worksheetPart.DeletePart(part);
            }

            worksheetPart.DeleteParts<VmlDrawingPart>(worksheetPart.GetPartsOfType<VmlDrawingPart>());

            // Removing these references after the parts leaves no element in the sheet XML
            // pointing at a deleted relationship.
            worksheetPart.Worksheet.RemoveAllChildren<LegacyDrawingHeaderFooter>();
            worksheetPart.Worksheet.RemoveAllChildren<Picture>();

            HeaderFooter headerFooter = worksheetPart.Worksheet.GetFirstChild<HeaderFooter>();

            if (headerFooter != null)
            {
                // The HeaderFooter element itself is kept, so AddHeaderImage finds it and refills
                // it instead of inserting a second one.
                headerFooter.RemoveAllChildren();
            }
        }



        /// <summary>
        /// Adds a HeaderFooter carrying the picture code and inserts a LegacyDrawingHeaderFooter in
        /// schema position. It then creates a new VML drawing part for that element and relates the
        /// image to the drawing under the fixed id. The result is a header graphic on the sheet. It
        /// returns the inserted LegacyDrawingHeaderFooter.
        /// </summary>
        public static LegacyDrawingHeaderFooter AddHeaderImage(WorksheetPart worksheetPart, ImagePart imagePart)
        {
            if (worksheetPart.Worksheet.NamespaceDeclarations.Where(a => a.Key == "r") == null)
            {
                worksheetPart.Worksheet.AddNamespaceDeclaration("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
            }

            if (worksheetPart.Worksheet.NamespaceDeclarations.Where(a => a.Key == "mc") == null)
            {
                worksheetPart.Worksheet.AddNamespaceDeclaration("mc", "http://schemas.openxmlformats.org/markup-compatibility/2006");
            }

            if (worksheetPart.Worksheet.NamespaceDeclarations.Where(a => a.Key == "x14ac") == null)
            {
                worksheetPart.Worksheet.AddNamespaceDeclaration("x14ac", "http://schemas.microsoft.com/office/spreadsheetml/2009/9/ac");
            }

            if (worksheetPart.Worksheet.NamespaceDeclarations.Where(a => a.Key == "xr") == null)
            {
                worksheetPart.Worksheet.AddNamespaceDeclaration("xr", "http://schemas.microsoft.com/office/spreadsheetml/2014/revision");
            }

            if (worksheetPart.Worksheet.NamespaceDeclarations.Where(a => a.Key == "xr2") == null)
            {
                worksheetPart.Worksheet.AddNamespaceDeclaration("xr2", "http://schemas.microsoft.com/office/spreadsheetml/2015/revision2");
            }

            if (worksheetPart.Worksheet.NamespaceDeclarations.Where(a => a.Key == "xr3") == null)
            {
                worksheetPart.Worksheet.AddNamespaceDeclaration("xr3", "http://schemas.microsoft.com/office/spreadsheetml/2016/revision3");
            }
            worksheetPart.Worksheet.SetAttribute(
        new OpenXmlAttribute(
                    "xr",
                    "uid",
                    @"http://schemas.microsoft.com/office/spreadsheetml/2014/revision",
                    "{00000000-0001-0000-0000-000000000000}"));

            //Get the cached header footer part from the sheet
            HeaderFooter headerFooter = worksheetPart.Worksheet.GetFirstChild<HeaderFooter>();

            try
            {
                // ElementAt(1) picks a second HeaderFooter when the sheet has more than one and
                // removes it, so only the first remains; with fewer, ElementAt throws and the
                // empty catch skips the removal.
                var hf = worksheetPart.Worksheet.Elements<HeaderFooter>().ElementAt(1);
                if (hf != null)
                {
                    hf.Remove();
                }
            }
            catch (System.Exception) { }

            // Centre align the header image, apply the picture code so that the image will be inserted
            OddHeader oddHeader = new OddHeader
            {
                Text = "&C&G"
            };

            // With no HeaderFooter, a new one holding only the odd header is inserted; otherwise
            // all existing header and footer entries are replaced by the odd header.
            if (headerFooter == null)
            {
                headerFooter = new HeaderFooter();

                headerFooter.Append(oddHeader);
                // Worksheet children must follow schema order; the header/footer goes before the
                // first element found that is listed as coming after it, or at the end if there is
                // none.
                OpenXmlElement oe = GetPreceedingElementForHeaderFooter(worksheetPart);


                if (oe == null)
                {
                    worksheetPart.Worksheet.Append(headerFooter);
                }
                else
                {
                    worksheetPart.Worksheet.InsertBefore(headerFooter, oe);
                }
            }
            else
            {
                headerFooter.RemoveAllChildren();
                headerFooter.Append(oddHeader);
            }

            // The new element's slot comes from GetPreceedingElementForLegacyHF; HeaderFooter is
            // not in its list, so the element always lands after the header/footer added above.
            LegacyDrawingHeaderFooter legacyDrawingHeaderFooter = new LegacyDrawingHeaderFooter();
            OpenXmlElement oe1 = GetPreceedingElementForLegacyHF(worksheetPart);
            if (oe1 == null)
            {
                worksheetPart.Worksheet.Append(legacyDrawingHeaderFooter);
            }
            else
            {
                worksheetPart.Worksheet.InsertBefore(legacyDrawingHeaderFooter, oe1);

            }
            VmlDrawingPart drawPart = worksheetPart.AddNewPart<VmlDrawingPart>();
            
            // The r:id is the sheet-to-drawing relationship just created, which is what links the
            // header picture code to this VML drawing.
            legacyDrawingHeaderFooter.Id = worksheetPart.GetIdOfPart(drawPart);
            // The VML markup names its image by o:relid with the fixed id, so the image must be
            // related to the drawing part under exactly that id.
            var pic = drawPart.AddPart(imagePart, "renvovoDlpWmImg2024");
            drawPart.GetIdOfPart(pic);
            
            GeneratePartvmlDrawingPart(drawPart);



            return legacyDrawingHeaderFooter;
        }

        /// <summary>
        /// FileMode.Create truncates the drawing stream, and WriteRaw writes the markup verbatim,
        /// XML declaration included. The result is a single picture shape whose imagedata refers to
        /// the fixed relationship id.
        /// </summary>
        private static void GeneratePartvmlDrawingPart(VmlDrawingPart vmlDrawingPart)
        {
            using (XmlTextWriter xmlWriter = new XmlTextWriter(vmlDrawingPart.GetStream(FileMode.Create), System.Text.Encoding.UTF8))
            {
                xmlWriter.WriteRaw(@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?>
<xml xmlns:oa=""urn:schemas-microsoft-com:office:activation"" xmlns:p=""urn:schemas-microsoft-com:office:powerpoint"" xmlns:x=""urn:schemas-microsoft-com:office:excel"" xmlns:o=""urn:schemas-microsoft-com:office:office"" xmlns:v=""urn:schemas-microsoft-com:vml""><o:shapelayout v:ext=""edit""><o:idmap v:ext=""edit"" data=""1""/></o:shapelayout><v:shape id=""CH"" o:spid=""_x0000_s1025"" o:spt=""75"" alt=""ExcelWM"" type=""#_x0000_t75"" style=""position:absolute;left:0pt;top:0pt;margin-left:0pt;margin-top:0pt;height:792pt;width:612pt;"" filled=""f"" o:preferrelative=""t"" stroked=""f"" coordsize=""21600,21600""><v:path/><v:fill on=""f"" focussize=""0,0""/><v:stroke on=""f""/><v:imagedata o:relid=""renvovoDlpWmImg2024"" o:title=""ExcelWM""/><o:lock v:ext=""edit"" rotation=""t"" aspectratio=""t""/></v:shape></xml>");
                xmlWriter.Flush();
                xmlWriter.Close();
            }
        }


        /// <summary>
        /// Scans children from the start and returns the first element whose type is listed; the
        /// caller inserts before it, or appends when null.
        /// </summary>
        public static OpenXmlElement GetPreceedingElementForLegacyHF(WorksheetPart worksheetPart)
        {
            // The listed types are worksheet children that schema order places after
            // legacyDrawingHF; for children [SheetData, HeaderFooter, TableParts, ExtensionList]
            // the scan returns TableParts, so the new element lands between HeaderFooter and
            // TableParts.
            List<Type> legacyDrawingHFPreceedingElementList = new List<Type>()
            {
            typeof (DrawingHeaderFooter),
            typeof (Picture),
            typeof (OleObjects),
            typeof (Controls),
            typeof (WebPublishItems),
            typeof (TableParts),
            typeof (ExtensionList)
            };

            OpenXmlElement preceedingSiblingOfLegacyHeaderFooterElement = null;
            foreach (var element in worksheetPart.Worksheet.ChildElements)
            {
                if (legacyDrawingHFPreceedingElementList.Contains(element.GetType()))
                {
                    preceedingSiblingOfLegacyHeaderFooterElement = element;
                    break;
                }
            }
            return preceedingSiblingOfLegacyHeaderFooterElement;
        }

        /// <summary>
        /// Does the same scan as GetPreceedingElementForLegacyHF, but with the elements that follow
        /// headerFooter. For children [SheetData, PageMargins, Drawing] it returns Drawing, so
        /// HeaderFooter is inserted after PageMargins. Matching uses the exact runtime type, so
        /// only these SDK element classes count.
        /// </summary>
        public static OpenXmlElement GetPreceedingElementForHeaderFooter(WorksheetPart worksheetPart)
        {
            List<Type> headerFooterPreceedingElementList = new List<Type>()
            {
            typeof (RowBreaks),
            typeof (ColumnBreaks),
            typeof (CustomProperties),
            typeof (CellWatches),
            typeof (IgnoredErrors),
            typeof (Drawing),
            typeof (LegacyDrawing),
            typeof (DrawingHeaderFooter),
            typeof (Picture),
            typeof (OleObjects),
            typeof (Controls),
            typeof (WebPublishItems),
            typeof (TableParts),
            typeof (ExtensionList)
            };

            OpenXmlElement preceedingSiblingOfHeaderFooterElement = null;
            foreach (var element in worksheetPart.Worksheet.ChildElements)
            {
                if (headerFooterPreceedingElementList.Contains(element.GetType()))
                {
                    preceedingSiblingOfHeaderFooterElement = element;
                    break;
                }
            }
            return preceedingSiblingOfHeaderFooterElement;
        }
        /// <summary>
        /// Does the same scan for the Picture element, whose followers are only the last five
        /// worksheet children; it returns null when none exist, and the caller then appends.
        /// </summary>
        public static OpenXmlElement GetPreceedingElementforPicture(WorksheetPart worksheetPart)
        {
            List<Type> picturePreceedingElementList = new List<Type>()
            {
            typeof (OleObjects),
            typeof (Controls),
            typeof (WebPublishItems),
            typeof (TableParts),
            typeof (ExtensionList)
            };

            OpenXmlElement preceedingSiblingOfPictureElement = null;
            foreach (var element in worksheetPart.Worksheet.ChildElements)
            {
                if (picturePreceedingElementList.Contains(element.GetType()))
                {
                    preceedingSiblingOfPictureElement = element;
                    break;
                }
            }
            return preceedingSiblingOfPictureElement;
        }
        /// <summary>
        /// Adds a Picture element with the given relationship id at its schema position without
        /// checking for an existing one; AddWatermark relies on DeleteParts having removed earlier
        /// Picture elements.
        /// </summary>
        private static void GeneratePartContent(WorksheetPart part, string idPart)
        {
            Worksheet worksheet = part.Worksheet;
            Picture picture = new Picture { Id = idPart };

            OpenXmlElement oe = GetPreceedingElementforPicture(part);
            if (oe == null)
            {
                worksheet.Append(picture);
            }
            else
            {
                part.Worksheet.InsertBefore(picture, oe);
            }
            
        }



        /// <summary>
        /// Stores the attributes in the shared DocumentWatermark state that both public methods
        /// read for the maximum file size, visibility count, history count and custom text.
        /// </summary>
        public void SetWaterMarkAttribute(WatermarkAttributes watermarkAttributes)
        {
            DocumentWatermark.SetWatermarkAttributes(watermarkAttributes);
        }
        /// <summary>
        /// Opens the file read-only and checks the stored history against the current host, MAC,
        /// user and IP. It returns ERROR_QHWM_INTERNAL when the size check yields no stream and the
        /// code set by IsWatermarked when that reports a match. Otherwise it returns
        /// ERROR_QHWM_NOT_WATERMARKED, including when the workbook holds no extended data.
        /// </summary>
        public ErrorCodeEnum IsWatermarkedDocument(string filePath, FileTypeEnum fileType)
        {
            Stream ss = null;
            try
            {
                WatermarkContent watermarkContent = new WatermarkContent();
                ss = WatermarkHelper.CheckFileSizeAndReturnStreamHandleEx(filePath, DocumentWatermark.GetWatermarkAttributes().GetMaxFileSize());
                if (ss == null)
                {
                    return ErrorCodeEnum.ERROR_QHWM_INTERNAL;
                }
                // Both using blocks dispose the document and then the stream on every exit path
                // through them, including the early return of a match.
                using (ss)
                using (SpreadsheetDocument spreadsheetDocument = SpreadsheetDocument.Open(ss, false))
                {
                    Sheets sheets = spreadsheetDocument.WorkbookPart.Workbook.GetFirstChild<Sheets>();
                    string retExtendedData = "";
                    if (WatermarkHelper.GetExtendedData(spreadsheetDocument.WorkbookPart, ref retExtendedData))
                    {
                        ErrorCodeEnum ret = ErrorCodeEnum.ERROR_QHWM_SUCCESS;
                        if (WatermarkHelper.IsWatermarked(retExtendedData, watermarkContent.GetHostName(), watermarkContent.GetMacAddress(), watermarkContent.GetUserName(), watermarkContent.GetIPAddress(), ref ret ))
                        {
                            return ret;
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                if (ss != null)
                {
                    ss.Close();
                }
                throw e;
        }
            return ErrorCodeEnum.ERROR_QHWM_NOT_WATERMARKED;
        }

            
        /// <summary>
        /// Opens the file for writing, updates the history record and the visible text, replaces
        /// the watermark on every sheet and saves. It returns false only when the size check yields
        /// no stream; any other failure closes the stream and is rethrown.
        /// </summary>
        public bool AddWatermark(string filePath, FileTypeEnum fileType)
        {
            Stream ss = null;
            try
            {
                WatermarkContent watermarkContent = new WatermarkContent();
                String updatedXML = "";

                ss = WatermarkHelper.CheckFileSizeAndReturnStreamHandle(filePath, DocumentWatermark.GetWatermarkAttributes().GetMaxFileSize());
                if (ss == null)
                {
                    return false;
                }
                // This starts as the text built for the current context only; with existing
                // history, earlier text may be prepended further down.
                string finalWatermarkString = watermarkContent.GetWatermarkString(fileType);
                using (SpreadsheetDocument spreadsheetDocument = SpreadsheetDocument.Open(ss, true))
                {
                    Sheets sheets = spreadsheetDocument.WorkbookPart.Workbook.GetFirstChild<Sheets>();
                    string retExtendedData = "";
                    if (WatermarkHelper.GetExtendedData(spreadsheetDocument.WorkbookPart, ref retExtendedData))
                    {
                        string watermarkString = "";
                        // The visibility count N sets how many records show in the text; for N =
                        // 3, the last 2 stored records go to GetWatermarkString and the current
                        // one is added after them.
                        if (DocumentWatermark.GetWatermarkAttributes().GetVisibilityCount() == 1)
                        {
                            watermarkString = watermarkContent.GetWatermarkString(fileType);
                        }
                        else
                        {
                            List<Dictionary<string, string>> retLastXMLList = WatermarkHelper.GetLastRecord(retExtendedData, (DocumentWatermark.GetWatermarkAttributes().GetVisibilityCount() - 1));
                            watermarkString = watermarkContent.GetWatermarkString(fileType, retLastXMLList);
                        }
                        // If the last stored record does not match the current values passed, a
                        // new record is appended, with the history count passed as the limit;
                        // otherwise only the last record's time stamp is updated.
                        if (!WatermarkHelper.CheckLastRecord(retExtendedData, 1, watermarkContent.GetHostName(), watermarkContent.GetUserName(), watermarkContent.GetMacAddress(), watermarkContent.GetIPAddress(), watermarkContent.GetTimeStamp(), DocumentWatermark.GetWatermarkAttributes().GetCustomWatermarkText()))
                        {
                            updatedXML = WatermarkHelper.AppendNodeInXMLList(retExtendedData, watermarkContent.GetMacAddress(), watermarkContent.GetIPAddress(), watermarkContent.GetTimeStamp(), watermarkContent.GetHostName(), watermarkContent.GetUserName(), DocumentWatermark.GetWatermarkAttributes().GetHistoryCount(), DocumentWatermark.GetWatermarkAttributes().GetCustomWatermarkText());
                        }
                        else
                        {
                            updatedXML = WatermarkHelper.UpdateLastRecord(retExtendedData, watermarkContent.GetTimeStamp());
                        }
                        string concatenator = "";

                        // Example: "A" with final "B" gives "A\nB", and "A\n" with "B" also gives
                        // "A\nB"; when the two strings are equal, the final text is left as is, so
                        // it is not doubled.
                        if (watermarkString.CompareTo(finalWatermarkString) != 0)
                        {
                            if (watermarkString[watermarkString.Length - 1] != '\n')
                            {
                                concatenator = "\n";
                            }
                            finalWatermarkString = watermarkString + concatenator + finalWatermarkString;
                        }
                    }
                    else
                    {
                        // Without extended data the history starts from an empty list holding just
                        // the current record.
                        updatedXML = WatermarkHelper.AppendNodeInXMLList("", watermarkContent.GetMacAddress(), watermarkContent.GetIPAddress(), watermarkContent.GetTimeStamp(), watermarkContent.GetHostName(), watermarkContent.GetUserName(), DocumentWatermark.GetWatermarkAttributes().GetHistoryCount(), DocumentWatermark.GetWatermarkAttributes().GetCustomWatermarkText());
                    }
                    // An empty result leaves the stored extended data untouched.
                    if (updatedXML.Length != 0)
                    {
                        WatermarkHelper.SetExtendedData(spreadsheetDocument.WorkbookPart, updatedXML);
                    }
                    // For each sheets in the workbook, cleanup the existing WaterMark.
                    foreach (Sheet sheet in sheets.Elements<Sheet>())
                    {
                        // Clean-up covers all sheets before any image is added, since DeleteParts
                        // would otherwise delete the VML drawings created in the next loop.
                        WorksheetPart worksheetpart = (WorksheetPart)spreadsheetDocument.WorkbookPart.GetPartById(sheet.Id);
                        DeleteParts(worksheetpart);
                    }
                    // The image is rendered once and related to the workbook's first sheet entry;
                    // every sheet then refers to this one part, so the package holds a single
                    // copy.
                    ImagePart imagePart = CreateImagePart(spreadsheetDocument.WorkbookPart, (Sheet)sheets.FirstChild, finalWatermarkString);

                    foreach (var sheet in sheets.Elements<Sheet>())
                    {
                        var part = (WorksheetPart)spreadsheetDocument.WorkbookPart.GetPartById(sheet.Id);
                        String workBookSheetRelId = spreadsheetDocument.WorkbookPart.GetIdOfPart(part);
                        CreateWorksheetPart(part, imagePart, workBookSheetRelId);
                    }

                    // Disposing the document writes the changed parts back to the stream, which is
                    // only then closed.
                    spreadsheetDocument.WorkbookPart.Workbook.Save();
                    spreadsheetDocument.Dispose();
                    ss.Close();
                }
            }
            catch (Exception e)
            {
                if (ss != null)
                {
                    ss.Close();
                }
                throw e;
            }
            return true;
        }
    }
}
