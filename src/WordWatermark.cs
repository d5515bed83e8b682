/*
 * Stamps Open XML word-processing documents with a visible text watermark and embeds a record list
 * of who handled each file. The watermark lives in a dedicated header part under one fixed
 * relationship id. AddWatermark looks that part up by id. If the part is missing, it builds a new
 * one through CreateHeaderPart, which nests GetSdtProperties and GetSdtContentBlock around
 * GetPicture, and then links it with AddHeaderReference. If the part exists, it rewrites the text
 * through ChangeWatermark and then appends or refreshes a record. IsWatermarkedDocument uses the
 * same id to read the embedded records back and compare them with the current host and user, and
 * all methods read shared settings from DocumentWatermark, which SetWaterMarkAttribute replaces.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Vml;
using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Xml.Linq;
using System.IO;

namespace RalvaTro
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets callers in another application domain use an instance
    /// through a remoting proxy instead of a copy.
    /// </summary>
    class WordWatermark : MarshalByRefObject, IWatermark
    {
        /// <summary>
        /// Returning null gives the remoted object an unlimited lease, so the proxy is not
        /// disconnected when the default lease time runs out.
        /// </summary>
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, Flags = System.Security.Permissions.SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService() { return null; }
        /// <summary>
        /// Without this link the header part would sit in the package but no section would display
        /// it.
        /// </summary>
        private void AddHeaderReference(MainDocumentPart mainDocumentPart)
        {
            var document = mainDocumentPart.Document;
            // GetFirstChild looks only at direct children of the body, so this finds the
            // body-level section properties and leaves section breaks held inside paragraph
            // properties untouched.
            var sectionProperties = document.Body.GetFirstChild<SectionProperties>();
            // The id must equal the one passed to AddNewPart and GetPartById in AddWatermark and
            // IsWatermarkedDocument, or the reference points at nothing.
            var headerReference = new HeaderReference { Id = "renvovoDlpWmHp2024" };

            // A body without section properties gets new ones appended at its end, holding only
            // this reference.
            if (sectionProperties == null)
            {
                sectionProperties = new SectionProperties();
                sectionProperties.Append(headerReference);
                document.Body.Append(sectionProperties);
            }
            else
            {
                // Header references come first in a section's properties.
                sectionProperties.PrependChild(headerReference);
            }
        }
        /// <summary>
        /// Marks the header content as a document part from the "Watermarks" gallery with
        /// DocPartUnique set; every header built here carries the same fixed SdtId.
        /// </summary>
        public SdtProperties GetSdtProperties()
        {
            var sdtProperties = new SdtProperties();
            var sdtId = new SdtId { Val = 87908844 };
            var sdtContentDocPartObject = new SdtContentDocPartObject();
            var docPartGallery = new DocPartGallery { Val = "Watermarks" };
            var docPartUnique = new DocPartUnique();
            sdtContentDocPartObject.Append(docPartGallery);
            sdtContentDocPartObject.Append(docPartUnique);
            sdtProperties.Append(sdtId);
            sdtProperties.Append(sdtContentDocPartObject);

            return sdtProperties;
        }

        /// <summary>
        /// Builds a VML picture from two parts: a shapetype that defines formula-driven text-path
        /// geometry, and a shape of that type that carries the text, colour and placement.
        /// </summary>
        public Picture GetPicture(string watermarkText)
        {
            var picture = new Picture();

            // Font name, colour and position are read once here from the shared attributes.
            WatermarkAttributes watermarkAttributes = DocumentWatermark.GetWatermarkAttributes();
            // Create type info
            var shapeType = new Shapetype
            {
                Id = "_x0000_t136",
                CoordinateSize = "21600,21600",
                OptionalNumber = 136,
                Adjustment = "10800",
                EdgePath = "m@7,l@8,m@5,21600l@6,21600e"
            };
            // Declaring the o and v prefixes on the element keeps them resolvable wherever the
            // fragment is serialized inside the header.
            shapeType.AddNamespaceDeclaration("o", "urn:schemas-microsoft-com:office:office");
            shapeType.AddNamespaceDeclaration("v", "urn:schemas-microsoft-com:vml");

            // Each formula's result is referenced as @n by its zero-based position, so the order
            // of the Append calls below defines @0 to @13, and reordering them changes the
            // geometry. With the adjustment #0 = 10800: @0 = 10800+0-10800 = 0, @1 = 10800*2/1 =
            // 21600, @5 = 0 because @0 is not positive, @6 = @1 = 21600, and @9 = mid(@5,@6) =
            // 10800.
            var formulas = new Formulas();
            var formulaValue = new Formula { Equation = "sum #0 0 10800" };
            var prod = new Formula { Equation = "prod #0 2 1" };
            var sum2 = new Formula { Equation = "sum 21600 0 @1" };
            var sum3 = new Formula { Equation = "sum 0 0 @2" };
            var sum4 = new Formula { Equation = "sum 21600 0 @3" };
            var if1 = new Formula { Equation = "if @0 @3 0" };
            var if2 = new Formula { Equation = "if @0 21600 @1" };
            var if3 = new Formula { Equation = "if @0 0 @2" };
            var if4 = new Formula { Equation = "if @0 @4 21600" };
            var mid1 = new Formula { Equation = "mid @5 @6" };
            var mid2 = new Formula { Equation = "mid @8 @5" };
            var mid3 = new Formula { Equation = "mid @7 @8" };
            var mid4 = new Formula { Equation = "mid @6 @7" };
            var sum6 = new Formula { Equation = "sum @6 0 @5" };
            formulas.Append(formulaValue);
            formulas.Append(prod);
            formulas.Append(sum2);
            formulas.Append(sum3);
            formulas.Append(sum4);
            formulas.Append(if1);
            formulas.Append(if2);
            formulas.Append(if3);
            formulas.Append(if4);
            formulas.Append(mid1);
            formulas.Append(mid2);
            formulas.Append(mid3);
            formulas.Append(mid4);
            formulas.Append(sum6);

            // The connection points use @9 to @12, the four mid formulas, and AllowTextPath lets
            // text run along the path.
            var path = new DocumentFormat.OpenXml.Vml.Path
            {
                AllowTextPath = DocumentFormat.OpenXml.TrueFalseValue.FromBoolean(true),
                ConnectionPointType = DocumentFormat.OpenXml.Vml.Office.ConnectValues.Custom,
                ConnectionPoints = "@9,0;@10,10800;@11,21600;@12,10800",
                ConnectAngles = "270,180,90,0"
            };

            var textPath = new TextPath
            {
                On = DocumentFormat.OpenXml.TrueFalseValue.FromBoolean(true),
                FitShape = DocumentFormat.OpenXml.TrueFalseValue.FromBoolean(true)
            };

            // The handle ties adjustment #0 to a horizontal position, clamped to 6629–14971 in the
            // 21600-unit coordinate space.
            var shapeHandles = new ShapeHandles();
            var shapeHandle = new ShapeHandle
            {
                Position = "#0,bottomRight",
                XRange = "6629,14971"
            };

            shapeHandles.Append(shapeHandle);

            // Locks only the aspect ratio; grouping, rotation and text remain editable.
            var lockShape = new DocumentFormat.OpenXml.Vml.Office.Lock
            {
                Extension = DocumentFormat.OpenXml.Vml.ExtensionHandlingBehaviorValues.Edit,
                Grouping = DocumentFormat.OpenXml.TrueFalseValue.FromBoolean(false),
                Rotation = DocumentFormat.OpenXml.TrueFalseValue.FromBoolean(false),
                TextLock = DocumentFormat.OpenXml.TrueFalseValue.FromBoolean(false),
                AspectRatio = DocumentFormat.OpenXml.TrueFalseValue.FromBoolean(true)
            };

            // Append type info
            shapeType.Append(formulas);
            shapeType.Append(path);
            shapeType.Append(textPath);
            shapeType.Append(shapeHandles);
            shapeType.Append(lockShape);


            // Only CenterDiagonal gets 315 degrees; every other position renders horizontally,
            // while the style below always centres the shape on the margins.
            int rotation = 0;
            if (watermarkAttributes.position == Position.CenterDiagonal) rotation = 315;

            // The large negative z-index places the shape behind the page text; the width and
            // height are fixed, and the text is sized to them by the fit settings.
            var shapeStyle = $"position:absolute;left:0;text-align:left;margin-left:0;margin-top:0;width:527.85pt;height:131.95pt;rotation:{ rotation };z-index:-251656192;mso-position-horizontal:center;mso-position-horizontal-relative:margin;mso-position-vertical:center;mso-position-vertical-relative:margin";
            // Type must be "#" followed by the shapetype Id set above, or the shape loses its
            // text-path geometry.
            var shape = new Shape
            {
                Id = "PowerPlusWatermarkObject357476642",
                Style = shapeStyle,
                OptionalString = "_x0000_s2049",
                AllowInCell = false,
                Filled = true,
                FillColor = watermarkAttributes.strFontColor,
                Stroked = false,
                Type = "#_x0000_t136"
            };
            shape.AddNamespaceDeclaration("o", "urn:schemas-microsoft-com:office:office");
            shape.AddNamespaceDeclaration("v", "urn:schemas-microsoft-com:vml");

            var fillOpacity = new Fill { On = true, Opacity = "32768f", FocusSize = "0,0" };
            // The 1pt size is nominal, because FitShape and FitPath below stretch the text to fill
            // the shape.
            string textPathStyle = "font-family:\"" + watermarkAttributes.fontname + "\";font-size:1pt";
            var textPathText = new TextPath
            {
                Style = textPathStyle,
                On = true,
                FitShape = true,
                FitPath = true,
                Trim = true,
                XScale = false,
                String = watermarkText
            };
            // Anchoring to the margin matches the margin-relative centring in the shape style.
            var textWrap = new DocumentFormat.OpenXml.Vml.Wordprocessing.TextWrap { AnchorX = DocumentFormat.OpenXml.Vml.Wordprocessing.HorizontalAnchorValues.Margin, AnchorY = DocumentFormat.OpenXml.Vml.Wordprocessing.VerticalAnchorValues.Margin };
            textWrap.AddNamespaceDeclaration("w10", "urn:schemas-microsoft-com:office:word");

            shape.Append(fillOpacity);
            shape.Append(textPathText);
            shape.Append(textWrap);

            picture.Append(shapeType);
            picture.Append(shape);

            return picture;
        }

        /// <summary>
        /// Produces one Header-styled paragraph with one run that holds the picture.
        /// ChangeWatermark walks exactly this nesting by first children, so any change in structure
        /// here must be mirrored there.
        /// </summary>
        public SdtContentBlock GetSdtContentBlock(string watermarkText)
        {
            var sdtContentBlock = new SdtContentBlock();
            // The rsid values are fixed constants, so every generated paragraph carries the same
            // revision ids.
            var paragraph = new Paragraph { RsidParagraphAddition = "00656E18", RsidRunAdditionDefault = "00656E18" };
            var paragraphProperties = new ParagraphProperties();
            var paragraphStyleId = new ParagraphStyleId { Val = "Header" };
            paragraphProperties.Append(paragraphStyleId);
            var run = new Run();
            var runProperties = new RunProperties();
            var noProof = new NoProof();
            var languages = new Languages { EastAsia = "en-US" };
            runProperties.Append(noProof);
            runProperties.Append(languages);
            run.Append(runProperties);
            run.Append(GetPicture(watermarkText));
            paragraph.Append(paragraphProperties);
            paragraph.Append(run);
            sdtContentBlock.Append(paragraph);

            return sdtContentBlock;
        }
        /// <summary>
        /// Assumes the header was built by CreateHeaderPart. If any level of the first-child chain
        /// is absent, the lookup fails with an exception, which AddWatermark's catch closes the
        /// stream on and rethrows.
        /// </summary>
        public void ChangeWatermark(HeaderPart part, string watermarkText)
        {
            var picture = part.Header.GetFirstChild<SdtBlock>().GetFirstChild<SdtContentBlock>().GetFirstChild<Paragraph>().GetFirstChild<Run>().GetFirstChild<Picture>();
            var shape = picture.GetFirstChild<Shape>();
            var textPath = shape.GetFirstChild<TextPath>();
            // Only the text string changes; font, colour and rotation stay as they were when the
            // header was first created, even if the attributes have changed since.
            textPath.String = watermarkText;
        }
        /// <summary>
        /// Replaces the part's header with a new one holding the watermark content control. The
        /// method returns true on success and rethrows any exception, so it never returns false.
        /// </summary>
        public bool CreateHeaderPart(HeaderPart part, string watermarkText)
        {
            try
            {
                var header = new Header();
                header.AddNamespaceDeclaration("w", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                var sdtBlock = new SdtBlock();
                sdtBlock.Append(GetSdtProperties());
                sdtBlock.Append(GetSdtContentBlock(watermarkText));

                header.Append(sdtBlock);

                part.Header = header;
            }
            catch (Exception exception)
            {
                throw exception;
            }
            return true;
        }
        /// <summary>
        /// Replaces the attributes that GetPicture, AddWatermark and IsWatermarkedDocument read, so
        /// call it before those methods to have new font, colour, position or counts take effect.
        /// </summary>
        public void SetWaterMarkAttribute(WatermarkAttributes watermarkAttributes)
        {
            DocumentWatermark.SetWatermarkAttributes(watermarkAttributes);
        }

        /// <summary>
        /// Opens the file read-only and maps the outcome to codes. An unavailable stream gives
        /// ERROR_QHWM_INTERNAL, a missing body gives ERROR_QHWM_FILE_READING_FAIL, and a missing
        /// watermark part or unreadable records give ERROR_QHWM_NOT_WATERMARKED. Otherwise the
        /// method returns the code that IsWatermarked sets through ref when it returns true.
        /// </summary>
        public ErrorCodeEnum IsWatermarkedDocument(string filePath, FileTypeEnum fileType)
        {
            var watermarkAttributes = DocumentWatermark.GetWatermarkAttributes();
            Stream stream = WatermarkHelper.CheckFileSizeAndReturnStreamHandleEx(filePath, watermarkAttributes.GetMaxFileSize());
            if (stream == null)
            {
                return ErrorCodeEnum.ERROR_QHWM_INTERNAL;
            }
            var watermarkContent = new WatermarkContent();
            using (stream)
            using (WordprocessingDocument doc = WordprocessingDocument.Open(stream, false))
            {
                if (doc.MainDocumentPart == null || doc.MainDocumentPart.Document.Body == null)
                {
                    doc.Dispose();
                    return ErrorCodeEnum.ERROR_QHWM_FILE_READING_FAIL;
                }
                try
                {
                    HeaderPart headerPart = null;
                    String extData = "";
                    // Getting header part based on uniqueId
                    try
                    {
                        // GetPartById throws ArgumentOutOfRangeException for an unknown id. A part
                        // with that id that is not a header fails the cast instead and ends in the
                        // outer catch below.
                        headerPart = (HeaderPart)doc.MainDocumentPart.GetPartById("renvovoDlpWmHp2024");
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        return ErrorCodeEnum.ERROR_QHWM_NOT_WATERMARKED;
                    }
                    if (headerPart != null)
                    {
                        // When no extended data can be read, control falls through to the final
                        // ERROR_QHWM_NOT_WATERMARKED.
                        if (WatermarkHelper.GetExtendedData(headerPart, ref extData))
                        {
                            ErrorCodeEnum errCode = ErrorCodeEnum.ERROR_QHWM_SUCCESS;
                            if (WatermarkHelper.IsWatermarked(extData, watermarkContent.GetHostName(), watermarkContent.GetMacAddress(), watermarkContent.GetUserName(), watermarkContent.GetIPAddress(), ref errCode))
                            {
                                return errCode;
                            }
                        }
                    }
                    else
                    {
                        return ErrorCodeEnum.ERROR_QHWM_NOT_WATERMARKED;
                    }
                    doc.Dispose();
                    stream.Close();
                }
                catch (Exception)
                {
                    // Any failure while reading records is reported as not watermarked rather than
                    // as an error.
                    doc.Dispose();
                    stream.Close();
                }
            }
            return ErrorCodeEnum.ERROR_QHWM_NOT_WATERMARKED;
        }

        /// <summary>
        /// Sets the value of each direct child named TS, compared without a namespace, to
        /// newTimestamp; deeper descendants and namespaced elements are left as they are.
        /// </summary>
        public void UpdateTimeStamp(ref XElement xelement, string newTimestamp)
        {
            if (xelement.Elements().Count() <= 0) return;
            foreach (XElement record in xelement.Elements())
            {
                if (record.Name == "TS")
                {
                    record.Value = newTimestamp;
                }
            }
        }

        /// <summary>
        /// Opens the file for editing and takes one of three paths. Without the watermark part, it
        /// creates the header, links it and starts a record list. With the part and readable
        /// records, it rebuilds the displayed text and appends or updates a record. With the part
        /// but no records, it starts a fresh list and leaves the header text alone. The method
        /// returns true after saving and rethrows failures after closing the stream.
        /// </summary>
        public bool AddWatermark(string filePath, FileTypeEnum fileType)
        {
            bool status = false;
            Stream stream = null;
            try
            {
                WatermarkAttributes watermarkAttributes = DocumentWatermark.GetWatermarkAttributes();
                stream = WatermarkHelper.CheckFileSizeAndReturnStreamHandle(filePath, watermarkAttributes.GetMaxFileSize());
                if (stream == null)
                {
                    return false;
                }
                var watermarkContent = new WatermarkContent();
                // This text for the current context becomes the header text of a new part, or the
                // last line of the combined text.
                string watermarkText = watermarkContent.GetWatermarkString(fileType);
                using (WordprocessingDocument doc = WordprocessingDocument.Open(stream, true))
                {
                    // check file has some data or not
                    if (doc.MainDocumentPart == null || doc.MainDocumentPart.Document.Body == null)
                    {
                        doc.Dispose();
                        stream.Close();
                        return false;
                    }
                    try
                    {
                        HeaderPart headerPart = null;
                        String extData = "";
                        try
                        {
                            headerPart = (HeaderPart)doc.MainDocumentPart.GetPartById("renvovoDlpWmHp2024");
                        }
                        catch (ArgumentOutOfRangeException) { }
                        string appendText;
                        string outputData = "";
                        if (headerPart != null)
                        {
                            if (WatermarkHelper.GetExtendedData(headerPart, ref extData))
                            {
                                if (watermarkAttributes.GetVisibilityCount() == 1)
                                {
                                    appendText = watermarkContent.GetWatermarkString(fileType);
                                }
                                else
                                {
                                    // get last entry from RecordList which will be used to display watermark
                                    List<Dictionary<string, string>> list_record = WatermarkHelper.GetLastRecord(extData,DocumentWatermark.GetWatermarkAttributes().GetVisibilityCount() - 1);
                                    // With a visibility count of 3, the last 2 earlier records are
                                    // formatted here, and the current line is added below, so
                                    // three entries are shown.
                                    appendText = watermarkContent.GetWatermarkString(fileType, list_record);
                                }

                                //check last entry in recordlist with the current user.
                                if (!WatermarkHelper.CheckLastRecord(extData, 1, watermarkContent.GetHostName(), watermarkContent.GetUserName(), 
                                    watermarkContent.GetMacAddress(), watermarkContent.GetIPAddress(), watermarkContent.GetTimeStamp(), DocumentWatermark.GetWatermarkAttributes().GetCustomWatermarkText()))
                                {
                                    // create new record and append it in the recordlist.
                                    outputData = WatermarkHelper.AppendNodeInXMLList(extData, watermarkContent.GetMacAddress(), watermarkContent.GetIPAddress(), watermarkContent.GetTimeStamp(), watermarkContent.GetHostName(), watermarkContent.GetUserName(), DocumentWatermark.GetWatermarkAttributes().GetHistoryCount(), DocumentWatermark.GetWatermarkAttributes().GetCustomWatermarkText());
                                }
                                else
                                {
                                    // update last entry in recordlist.
                                    outputData = WatermarkHelper.UpdateLastRecord(extData, watermarkContent.GetTimeStamp());
                                }

                                // A separator is added only when the prefix does not already end
                                // in '\n', so "A" and "B" give "A\nB", and "A\n" and "B" give
                                // "A\nB" too.
                                string newlineSperator = "";
                                // When the history text equals the current text, as can happen
                                // when the visibility count is 1, no prefix is added.
                                if (appendText.CompareTo(watermarkText) != 0)
                                {
                                    if (appendText[appendText.Length - 1] != '\n') newlineSperator = "\n";
                                    watermarkText = appendText + newlineSperator + watermarkText;
                                }
                                // Empty text leaves the existing header text in place.
                                if(watermarkText.Length != 0) 
                                    ChangeWatermark(headerPart, watermarkText);// changing text at runtime
                            }
                            else
                            {
                                watermarkText = watermarkContent.GetWatermarkString(fileType);
                                outputData = WatermarkHelper.AppendNodeInXMLList("", watermarkContent.GetMacAddress(), watermarkContent.GetIPAddress(), watermarkContent.GetTimeStamp(), watermarkContent.GetHostName(), watermarkContent.GetUserName(), DocumentWatermark.GetWatermarkAttributes().GetHistoryCount(), DocumentWatermark.GetWatermarkAttributes().GetCustomWatermarkText());
                            }
                        }
                        else
                        {
                            // The part is created under the fixed id so later GetPartById calls
                            // find it, and the section reference is added only after the header
                            // content exists.
                            headerPart = doc.MainDocumentPart.AddNewPart<HeaderPart>("renvovoDlpWmHp2024");
                            CreateHeaderPart(headerPart, watermarkText);
                            AddHeaderReference(doc.MainDocumentPart);
                            // Passing an empty string as existing data starts a new list holding
                            // just the current record.
                            outputData = WatermarkHelper.AppendNodeInXMLList("", watermarkContent.GetMacAddress(), watermarkContent.GetIPAddress(), watermarkContent.GetTimeStamp(), watermarkContent.GetHostName(), watermarkContent.GetUserName(), DocumentWatermark.GetWatermarkAttributes().GetHistoryCount(), DocumentWatermark.GetWatermarkAttributes().GetCustomWatermarkText());
                        }

                        // Extended data is written only when non-empty; otherwise whatever is
                        // already embedded stays.
                        if (outputData.Length != 0)
                            WatermarkHelper.SetExtendedData(headerPart, outputData);// embedding data in document

                        // Save writes the changes back through the writable stream, so it must run
                        // before the stream is closed.
                        doc.Save();
                        doc.Dispose();
                        stream.Close();
                        status = true;
                    }
                    catch (Exception exception)
                    {
                        doc.Dispose();
                        stream.Close();
                        status = false;
                        throw exception;
                    }
                }
            }
            catch (Exception exception)
            {
                if(stream != null) stream.Close();
                GC.Collect();
                throw exception;
            }
            return status;
        }
    }
}
