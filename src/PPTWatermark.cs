/*
 * Stamps a visible text watermark into PowerPoint presentations through the Open XML SDK and keeps
 * a per-file history of who watermarked them. AddWatermark opens the file writable and reads the
 * stored history XML into the shared watermarkHistoryXml field. It then appends or refreshes a
 * record and builds the watermark text, which may be prefixed with earlier entries. Next it writes
 * the history back and calls ModifySlideLayoutPart on each layout of one slide master.
 * ModifySlideLayoutPart either rewrites the text of a shape it placed earlier, found by a
 * namespaced marker attribute, or builds a new shape from the Create helpers.
 * IsWatermarkedDocument opens the file read-only and compares the stored history with the current
 * machine and user.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Drawing;
using Shape = DocumentFormat.OpenXml.Presentation.Shape;
using TextBody = DocumentFormat.OpenXml.Presentation.TextBody;
using ShapeProperties = DocumentFormat.OpenXml.Presentation.ShapeProperties;
using NonVisualShapeProperties = DocumentFormat.OpenXml.Presentation.NonVisualShapeProperties;
using NonVisualDrawingProperties = DocumentFormat.OpenXml.Presentation.NonVisualDrawingProperties;
using NonVisualShapeDrawingProperties = DocumentFormat.OpenXml.Presentation.NonVisualShapeDrawingProperties;
using GroupShapeProperties = DocumentFormat.OpenXml.Presentation.GroupShapeProperties;
using Text = DocumentFormat.OpenXml.Drawing.Text;

namespace RalvaTro
{
    /// <summary>
    /// Exposes the watermark operations through IWatermark; deriving from MarshalByRefObject lets
    /// callers in another application domain use the object by reference.
    /// </summary>
    class PPTWatermark: MarshalByRefObject, IWatermark
    {
        /// <summary>
        /// Filled through the ref argument of WatermarkHelper.GetExtendedData by both
        /// IsWatermarkedDocument and AddWatermark, so each call works on the history of the file it
        /// has just opened.
        /// </summary>
        private string watermarkHistoryXml; // Cached watermark history that we read from the PPT at once

        // Override this method and return null so that the object exists forever.
        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, Flags = System.Security.Permissions.SecurityPermissionFlag.Infrastructure)]
        public override Object InitializeLifetimeService()
        {
            return null;
        }

        // Modify the text of an existing watermark shape
        public static Boolean ModifyWaterMark(ShapeTree shapeTree, String waterMarkText)
        {
            Shape shapeNeedToModify = null;
            // Scans only the direct Shape children of the tree and stops at the first whose
            // namespaced Name attribute equals the marker that ModifySlideLayoutPart writes;
            // shapes nested inside groups are not visited.
            foreach (var shape in shapeTree.Elements<Shape>())
            {
                // Reading an attribute the shape lacks can throw; the empty catch turns that into
                // a skip of this shape.
                try
                {
                    String velrevanIdentifierAttributeValue = shape.GetAttribute("Name", "https://www.renvovo.com/").Value;
                    if (velrevanIdentifierAttributeValue == "renvovoDlpShapeName2024")
                    {
                        shapeNeedToModify = shape;
                        break;
                    }
                }
                catch (Exception)
                {

                }
            }

            // No marked shape was found, so false tells the caller to build a new one.
            if (shapeNeedToModify == null)
            {
                return false;
            }

            try
            {
                // Only the first text element of the first run of the first paragraph is replaced,
                // matching the single-run paragraph that CreateParagraph builds; if any link of
                // this chain is missing, the null dereference is caught and false is returned.
                shapeNeedToModify.GetFirstChild<TextBody>().GetFirstChild<Paragraph>().GetFirstChild<Run>().GetFirstChild<Text>().Text = waterMarkText;
                return true;
            }
            catch (Exception)
            {

            }

            return false;
        }

        // Generate the run with color and font ability
        public static Run CreateRun(string fontName, int fontSize, string fontColor, string waterMarkText)
        {
            // The children are appended in the order the DrawingML schema requires for run
            // properties (line, fill, effects, underline fill, then the three fonts), so
            // reordering them makes the XML invalid against the schema.
            Run run = new Run();
            // FontSize is in hundredths of a point, so a fontSize of 54 becomes 5400.
            RunProperties runProperties = new RunProperties() { Language = "en-US", FontSize = fontSize * 100, Bold = false, Capital = TextCapsValues.None, Spacing = 0, Dirty = false };

            Outline outline = new Outline() { Width = 0 };
            SolidFill solidFill = new SolidFill();

            // Val takes six hex digits without a leading '#'; ModifySlideLayoutPart strips the
            // prefix before passing the color in.
            RgbColorModelHex rgbColorModelHex = new RgbColorModelHex() { Val = fontColor };
            solidFill.Append(rgbColorModelHex);

            EffectList effectList = new EffectList();
            UnderlineFillText underlineFillText = new UnderlineFillText();
            // The same typeface is set for Latin, East Asian and complex scripts so the watermark
            // uses it whatever script its text contains.
            LatinFont latinFont = new LatinFont() { Typeface = fontName };
            EastAsianFont eastAsianFont = new EastAsianFont() { Typeface = fontName };
            ComplexScriptFont complexScriptFont = new ComplexScriptFont() { Typeface = fontName };

            runProperties.Append(outline);
            runProperties.Append(solidFill);
            runProperties.Append(effectList);
            runProperties.Append(underlineFillText);
            runProperties.Append(latinFont);
            runProperties.Append(eastAsianFont);
            runProperties.Append(complexScriptFont);
            Text text = new Text();
            text.Text = waterMarkText;
            run.Append(runProperties);
            run.Append(text);
            return run;
        }

        public static EndParagraphRunProperties CreateEndParagraphRunProperties()
        {
            // Fixed end-of-paragraph formatting, independent of the run's settings: 5400 is 54 pt,
            // and the color is Background1 at 50% luminance and 25% opacity (both in thousandths
            // of a percent), in Arial.
            EndParagraphRunProperties endParagraphRunProperties = new EndParagraphRunProperties() { Language = "en-IN", FontSize = 5400, Bold = false, Capital = TextCapsValues.None, Spacing = 0, Dirty = false };

            Outline outline = new Outline();

            SolidFill solidFill = new SolidFill();
            SchemeColor schemeColor = new SchemeColor() { Val = SchemeColorValues.Background1 };
            LuminanceModulation luminanceModulation = new LuminanceModulation() { Val = 50000 };
            Alpha alpha = new Alpha() { Val = 25000 };

            schemeColor.Append(luminanceModulation);
            schemeColor.Append(alpha);

            solidFill.Append(schemeColor);

            EffectList effectList = new EffectList();

            LatinFont latinFont = new LatinFont() { Typeface = "Arial" };
            EastAsianFont eastAsianFont = new EastAsianFont() { Typeface = "Arial" };
            ComplexScriptFont complexScriptFont = new ComplexScriptFont() { Typeface = "Arial" };

            // Same schema order as in CreateRun, without the underline fill.
            endParagraphRunProperties.Append(outline);
            endParagraphRunProperties.Append(solidFill);
            endParagraphRunProperties.Append(effectList);
            endParagraphRunProperties.Append(latinFont);
            endParagraphRunProperties.Append(eastAsianFont);
            endParagraphRunProperties.Append(complexScriptFont);
            return endParagraphRunProperties;
        }

        // Generate the shape acpt run to build the text body of our waterMark
        public static Paragraph CreateParagraph(string fontName, int fontSize, string fontColor, string waterMarkText)
        {
            // Children go in schema order: paragraph properties, the single run, then the
            // end-paragraph properties last; ModifyWaterMark relies on the run being the first Run
            // in the paragraph.
            Paragraph paragraph = new Paragraph();

            ParagraphProperties paragraphProperties = new ParagraphProperties() { Alignment = TextAlignmentTypeValues.Center };

            paragraph.Append(paragraphProperties);
            paragraph.Append(
                    PPTWatermark.CreateRun(fontName, fontSize, fontColor, waterMarkText)
                );

            paragraph.Append(
                    PPTWatermark.CreateEndParagraphRunProperties()
                );

            return paragraph;
        }

        // Generate the non-visual shape properties of our WaterMark

        public static NonVisualShapeProperties CreateNonVisualShapeProperties()
        {
            NonVisualShapeProperties nonVisualShapeProperties = new NonVisualShapeProperties();
            // Id and Name are constants, so every shape built here carries the same values;
            // ModifyWaterMark finds the watermark by its namespaced attribute, not by these.
            NonVisualDrawingProperties nonVisualDrawingProperties = new NonVisualDrawingProperties() { Id = 36458U, Name = "RectSeqNv2024" };

            NonVisualShapeDrawingProperties nonVisualShapeDrawingProperties = new NonVisualShapeDrawingProperties();
            ApplicationNonVisualDrawingProperties applicationNonVisualDrawingProperties = new ApplicationNonVisualDrawingProperties() { UserDrawn = true };

            nonVisualShapeProperties.Append(nonVisualDrawingProperties);
            nonVisualShapeProperties.Append(nonVisualShapeDrawingProperties);
            nonVisualShapeProperties.Append(applicationNonVisualDrawingProperties);

            return nonVisualShapeProperties;
        }

        public static ShapeProperties CreateShapeProperties(int rotation)
        {
            ShapeProperties shapeProperties = new ShapeProperties();
            // Rotation is in 60000ths of a degree; the caller passes either 0 or 19980000, which
            // is 333 degrees.
            Transform2D transform2D = new Transform2D() { Rotation = rotation };
            // Position and size are fixed in EMUs (914400 per inch), so the box sits at the same
            // place on every layout whatever the slide size.
            Offset offset = new Offset() { X = 3589655L, Y = 2829560L };
            Extents extents = new Extents() { Cx = 5012690L, Cy = 1198880L };

            transform2D.Append(offset);
            transform2D.Append(extents);

            PresetGeometry presetGeometry = new PresetGeometry() { Preset = ShapeTypeValues.Rectangle };
            AdjustValueList adjustValueList = new AdjustValueList();
            presetGeometry.Append(adjustValueList);

            shapeProperties.Append(transform2D);
            shapeProperties.Append(presetGeometry);
            // NoFill keeps the box background transparent so slide content shows through it.
            shapeProperties.Append(new NoFill());

            // Missing Outline tag causes MS Powerpoint to give a warning while opening the file
            Outline outline = new Outline();
            outline.Append(new NoFill());
            shapeProperties.Append(outline);

            return shapeProperties;
        }

        // Modify the slidelayout to generate a shape with watermark
        public static void ModifySlideLayoutPart(SlideLayoutPart slideLayoutPart, string watermarkText)
        {
            // Assumes the layout has CommonSlideData with a ShapeTree; otherwise this throws, and
            // the catch in AddWatermark skips the remaining layouts.
            ShapeTree shapeTree = slideLayoutPart.SlideLayout.GetFirstChild<CommonSlideData>().GetFirstChild<ShapeTree>();

            // try to find a water mark, if find, only modify the text
            if (PPTWatermark.ModifyWaterMark(shapeTree, watermarkText))
            {
                return;
            }

            Shape shape = new Shape();

            // 1. Mark the shape with our identifier attribute
            OpenXmlAttribute waterMarkIdentifier = new OpenXmlAttribute("Name", "https://www.renvovo.com/", "renvovoDlpShapeName2024");
            // This namespaced attribute is what ModifyWaterMark looks up on later runs, so the
            // existing shape is rewritten instead of a second one being added.
            shape.SetAttribute(waterMarkIdentifier);

            // 2. Generate the body properties of the shape
            TextBody textBody = new TextBody();
            // No wrapping with shape auto-fit lets the box grow to fit the text rather than break
            // lines; the 3D scene and shape settings below give the text a matte, bevelled
            // extrusion.
            BodyProperties bodyProperties = new BodyProperties() { Wrap = TextWrappingValues.None, RightToLeftColumns = false, Anchor = TextAnchoringTypeValues.Top };

            ShapeAutoFit shapeAutoFit = new ShapeAutoFit();

            Scene3DType scene3DType = new Scene3DType();
            Camera camera = new Camera() { Preset = PresetCameraValues.OrthographicFront };
            LightRig lightRig = new LightRig() { Rig = LightRigValues.Harsh, Direction = LightRigDirectionValues.Top };

            scene3DType.Append(camera);
            scene3DType.Append(lightRig);

            // Font name, size, color and position come from the shared settings held by
            // DocumentWatermark.
            WatermarkAttributes watermarkAttributes = DocumentWatermark.GetWatermarkAttributes();

            Shape3DType shape3DType = new Shape3DType() { ExtrusionHeight = 57150L, PresetMaterial = PresetMaterialTypeValues.Matte };
            BevelTop bevelTop = new BevelTop() { Width = 63500L, Height = 12700L, Preset = BevelPresetValues.Angle };
            ContourColor contourColor = new ContourColor();
            SchemeColor schemeColor = new SchemeColor() { Val = SchemeColorValues.Background1 };
            LuminanceModulation luminanceModulation = new LuminanceModulation() { Val = 65000 };

            schemeColor.Append(luminanceModulation);
            contourColor.Append(schemeColor);

            shape3DType.Append(bevelTop);
            shape3DType.Append(contourColor);

            bodyProperties.Append(shapeAutoFit);
            bodyProperties.Append(scene3DType);
            bodyProperties.Append(shape3DType);
            textBody.Append(bodyProperties);

            string fontColor;
            // Reduces the color string to six hex digits: "#80FF0000" (length 9) keeps "FF0000"
            // from index 3, while "#FF0000" (length 7) keeps "FF0000" from index 1.
            if (watermarkAttributes.strFontColor.Length > 7)
            {
                fontColor = watermarkAttributes.strFontColor.Substring(3);
            }
            else
            {
                fontColor = watermarkAttributes.strFontColor.Substring(1);
            }

            textBody.Append(
                PPTWatermark.CreateParagraph(watermarkAttributes.fontname, watermarkAttributes.fontsize, fontColor, watermarkText)
            );

            // Shape children are appended in the schema order of non-visual properties, shape
            // properties, then text body; the text body was built first but must be added last.
            shape.Append(PPTWatermark.CreateNonVisualShapeProperties());
            int rotation = 0;
            if (watermarkAttributes.position == Position.CenterDiagonal)
            {
                // 19980000 is 333 degrees, a tilt of 27 degrees counterclockwise.
                rotation = 19980000;
            }

            shape.Append(PPTWatermark.CreateShapeProperties(rotation));
            shape.Append(textBody);
            // Inserting directly after the group properties makes the watermark the first shape
            // drawn, so the other layout content is painted over it.
            shapeTree.InsertAfter(shape, shapeTree.GetFirstChild<GroupShapeProperties>());
        }

        // Sets the watermark attributes
        public void SetWaterMarkAttribute(WatermarkAttributes watermarkAttributes)
        {
            // Hands the settings to DocumentWatermark; the other methods here that need settings
            // read them back through DocumentWatermark.GetWatermarkAttributes.
            DocumentWatermark.SetWatermarkAttributes(watermarkAttributes);
        }

        // Checks if the file is already watermarked or not
        public ErrorCodeEnum IsWatermarkedDocument(string filePath, FileTypeEnum fileType)
        {
            // Used only for the current host name, MAC address, user name and IP address to
            // compare against the stored history.
            WatermarkContent watermarkContent = new WatermarkContent();

            Stream stream = null;
            try
            {
                // A null stream from the size-checking helper is reported as an internal error
                // rather than as not watermarked.
                stream = WatermarkHelper.CheckFileSizeAndReturnStreamHandleEx(filePath, DocumentWatermark.GetWatermarkAttributes().GetMaxFileSize());
                if (stream == null)
                    return ErrorCodeEnum.ERROR_QHWM_INTERNAL;

                using (PresentationDocument presentationDocument = PresentationDocument.Open(stream, false)) // Open the file in read-only mode
                {
                    PresentationPart presentationPart = presentationDocument.PresentationPart;

                    // A false result means no history is stored in the presentation, which counts
                    // as not watermarked.
                    if (WatermarkHelper.GetExtendedData(presentationPart, ref watermarkHistoryXml))
                    {
                        ErrorCodeEnum errorCode = ErrorCodeEnum.ERROR_QHWM_SUCCESS;
                        // When a stored record matches this machine and user, the helper sets
                        // errorCode, and that code is returned as is.
                        if (WatermarkHelper.IsWatermarked(watermarkHistoryXml, watermarkContent.GetHostName(), watermarkContent.GetMacAddress(), watermarkContent.GetUserName(), watermarkContent.GetIPAddress(), ref errorCode)) //get watermarked record
                        {
                            presentationDocument.Dispose();
                            stream.Close();
                            return errorCode;
                        }
                        else //empty record or not match
                        {
                            presentationDocument.Dispose();
                            stream.Close();
                            return ErrorCodeEnum.ERROR_QHWM_NOT_WATERMARKED;
                        }
                    }

                    presentationDocument.Dispose();
                    stream.Close();
                    return ErrorCodeEnum.ERROR_QHWM_NOT_WATERMARKED;
                }

            }
            catch (Exception)
            {
                // Any failure, including a file that cannot be opened as a presentation package,
                // is reported as not watermarked after the stream is released.
                if (stream != null)
                {
                    stream.Close();
                }
                return ErrorCodeEnum.ERROR_QHWM_NOT_WATERMARKED;
            }
        }

        // Adds watermark to the file
        bool IWatermark.AddWatermark(string filePath, FileTypeEnum fileType)
        {
            // Supplies the watermark text and the current host, user, MAC, IP and timestamp for
            // the history record.
            WatermarkContent watermarkContent = new WatermarkContent();

            // Get the watermark string based on file type
            string waterMarkText = watermarkContent.GetWatermarkString(fileType);

            Stream stream = null;
            try
            {
                // A null stream makes the method return false without touching the file.
                stream = WatermarkHelper.CheckFileSizeAndReturnStreamHandle(filePath, DocumentWatermark.GetWatermarkAttributes().GetMaxFileSize());
                if (stream == null)
                    return false;

                // Writable mode is needed because both the stored history and the slide layouts
                // are changed and saved.
                using (PresentationDocument presentationDocument = PresentationDocument.Open(stream, true)) // Open the file in ReadWrite mode
                {
                    PresentationPart presentationPart = presentationDocument.PresentationPart;
                    string newXMLString = "";

                    string historyText = "";
                    if (WatermarkHelper.GetExtendedData(presentationPart, ref watermarkHistoryXml))
                    {
                        // Read the last record
                        if (DocumentWatermark.GetWatermarkAttributes().GetVisibilityCount() == 1)
                        {
                            // if visiblityCount is 1 then only empty string should be appended in Powerpoint
                            historyText = watermarkContent.GetWatermarkString(fileType);
                        }
                        else
                        {
                            // Otherwise the text is built from the last visibility-count minus one
                            // stored records; for example, a count of 3 asks for the last 2
                            // records.
                            List<Dictionary<string, string>> lastHistoryAttributes = WatermarkHelper.GetLastRecord(watermarkHistoryXml, DocumentWatermark.GetWatermarkAttributes().GetVisibilityCount() - 1);
                            historyText = watermarkContent.GetWatermarkString(fileType, lastHistoryAttributes);
                        }

                        // Check if the last record in xml file does not already exists compare with current record
                        if (!WatermarkHelper.CheckLastRecord(watermarkHistoryXml, 1, watermarkContent.GetHostName(), watermarkContent.GetUserName(), watermarkContent.GetMacAddress(), watermarkContent.GetIPAddress(), watermarkContent.GetTimeStamp(), DocumentWatermark.GetWatermarkAttributes().GetCustomWatermarkText()))//append history of watermark info in file
                        {
                            // Appending new attribute to existing file and setting it in Extended Property
                            newXMLString = WatermarkHelper.AppendNodeInXMLList(watermarkHistoryXml, watermarkContent.GetMacAddress(), watermarkContent.GetIPAddress(), watermarkContent.GetTimeStamp(), watermarkContent.GetHostName(), watermarkContent.GetUserName(), DocumentWatermark.GetWatermarkAttributes().GetHistoryCount(), DocumentWatermark.GetWatermarkAttributes().GetCustomWatermarkText());
                        }
                        else //update last record
                        {
                            // CheckLastRecord reported that the last record already matches the
                            // current one, so only its timestamp is refreshed instead of a
                            // duplicate record being added.
                            newXMLString = WatermarkHelper.UpdateLastRecord(watermarkHistoryXml, watermarkContent.GetTimeStamp());
                        }

                        // Only place watermarks that are different from existing ones
                        string extraLine = "";
                        // Prefixes the earlier entries unless they equal the current text, as with
                        // a visibility count of 1, where both come from
                        // GetWatermarkString(fileType); for example, history "A" and current "B"
                        // give "A\nB", and "A\n" with "B" also gives "A\nB".
                        if (historyText.CompareTo(waterMarkText) != 0)
                        {
                            if (historyText[historyText.Length - 1] != '\n')
                            {
                                extraLine = "\n";
                            }
                            waterMarkText = historyText + extraLine + waterMarkText;
                        }

                    }
                    else
                    {
                        // This is the first watermark on the file, so the history list is started
                        // from an empty XML string with the current record.
                        newXMLString = WatermarkHelper.AppendNodeInXMLList("", watermarkContent.GetMacAddress(), watermarkContent.GetIPAddress(), watermarkContent.GetTimeStamp(), watermarkContent.GetHostName(), watermarkContent.GetUserName(), DocumentWatermark.GetWatermarkAttributes().GetHistoryCount(), DocumentWatermark.GetWatermarkAttributes().GetCustomWatermarkText());
                    }

                    // Only set the extended property data if there is new data
                    if (newXMLString.Length > 0)
                    {
                        // Written before the layouts are changed, so the history is still stored
                        // even if the layout step below fails.
                        WatermarkHelper.SetExtendedData(presentationPart, newXMLString);
                    }

                    // To modify the slidelayout file to add watermark
                    try
                    {
                        // Only the layouts of the master behind the first slide's first layout are
                        // changed; in a presentation without slides, FirstOrDefault returns null,
                        // the dereference throws, and the catch leaves the layouts untouched while
                        // the history is still saved.
                        IEnumerable<SlideLayoutPart> slideLayoutParts = presentationPart.GetPartsOfType<
                        SlidePart>().FirstOrDefault().GetPartsOfType<
                        SlideLayoutPart>().FirstOrDefault().SlideMasterPart.GetPartsOfType<SlideLayoutPart>();

                        foreach (SlideLayoutPart slideLayoutPart in slideLayoutParts)
                        {
                            PPTWatermark.ModifySlideLayoutPart(slideLayoutPart, waterMarkText);
                        }
                    }
                    catch (Exception)
                    {

                    }

                    // Saves the main presentation XML before the document is disposed and the
                    // stream closed.
                    presentationPart.Presentation.Save();

                    presentationDocument.Dispose();
                    stream.Close();
                }
            }
            catch (Exception ex)
            {
                // On failure the stream is closed and the exception is passed on, so apart from
                // the null-stream case, callers see errors as exceptions rather than as false.
                if (stream != null)
                {
                    stream.Close();
                }
                throw ex;
            }
            return true;
        }
    }
}
