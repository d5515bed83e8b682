/*
 * Stamps a PDF with a centered image of watermark text on every page and keeps a rolling history
 * of who stamped it in the document information dictionary under /WaterMarks. AddWatermark is the
 * entry point. It checks the header version and opens the file for modification, then builds the
 * text from the current machine details plus earlier history records. If the newest record matches
 * the current user on every enabled field it is refreshed; otherwise a new record is appended, and
 * the file is saved over the original. Each record stores the resource name of the image drawn on
 * the first page, so the next run can remove that image from every page before drawing its
 * replacement. IsWatermarkedDocument reads the same history read-only to report whether, and from
 * which machine, the file was last stamped.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Permissions;

namespace RalvaTro
{
    /// <summary>
    /// Derives from MarshalByRefObject so instances can be used through a remoting proxy from
    /// another application domain. History limits, visibility count and custom text are read
    /// through DocumentWatermark.GetWatermarkAttributes rather than held in fields here.
    /// </summary>
    class PdfWatermark : MarshalByRefObject ,IWatermark
    {
        /// <summary>
        /// Callers need the Infrastructure security permission to reach this override. The null
        /// lease it returns keeps a remoted instance alive for as long as the process holds it.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService()
        {
            // Returning null indicates that the method should not have any lifetime, so the object will be persisted as long as necessary
            return null;
        }
        
        /// <summary>
        /// Hands the attributes to DocumentWatermark. The methods below read history count,
        /// visibility count and custom text back through GetWatermarkAttributes, so attributes set
        /// here shape every later stamp.
        /// </summary>
        public void SetWaterMarkAttribute(WatermarkAttributes watermarkAttributes)
        {
            DocumentWatermark.SetWatermarkAttributes(watermarkAttributes);
        }

        public Boolean GetWaterMarkHistory(PdfDocument pDocument, int iPageIndex, PdfArray ImageList)
        {
            return true;
        }

        /// <summary>
        /// Returns true only if every field of every supplied record equals the matching argument,
        /// and a field is checked only when its WaterMarkFlags bit is on. Keys such as HISTCNT and
        /// LastImageIdAdded, and fields whose flag is off, are ignored. Keys are expected without
        /// the leading slash, as GetLastNRecords produces them. Example: with only the HostName and
        /// UserName flags on, a record from the same host and user but a different IP still
        /// matches.
        /// </summary>
        private Boolean IsWaterMarkEqual(List<Dictionary<String, String>> lstLastNRecord, String hostName, String userName,String macAddress, String ipAddress, String customString,String timeStamp)
        {
            // An empty list yields false, so a document with no history never counts as a match.
            if (lstLastNRecord.Count == 0)
            {
                return false; //No water mark record exits.
            }

            foreach (Dictionary<String, String> entry in lstLastNRecord)
            {
                foreach (var item in entry)
                {
                    if (item.Key == "Host" && WatermarkHelper.IsFlagOn((int)WaterMarkFlags.HostName))
                    {
                        if (hostName != item.Value)
                        {
                            return false;
                        }
                    }
                    else if (item.Key == "MAC" && WatermarkHelper.IsFlagOn((int)WaterMarkFlags.MacAddress))
                    {
                        if(macAddress != item.Value)
                        {
                            return false;
                        }
                    }
                    else if (item.Key == "IP" && WatermarkHelper.IsFlagOn((int)WaterMarkFlags.IP))
                    {
                        if (ipAddress != item.Value)
                        {
                            return false;
                        }
                    }
                    else if (item.Key =="TS" && WatermarkHelper.IsFlagOn((int)WaterMarkFlags.TimeStamp))
                    {
                        if(timeStamp != item.Value)
                        {
                            return false;
                        }
                    }
                    else if (item.Key == "UserName" && WatermarkHelper.IsFlagOn((int)WaterMarkFlags.UserName))
                    {
                        if(userName != item.Value)
                        {
                            return false;
                        }
                    }
                    else if(item.Key=="CustomWMString" && WatermarkHelper.IsFlagOn((int)WaterMarkFlags.CustomWMText))
                    {
                        if(customString !=item.Value)
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// iTotNumberOfRecord acts only as a zero guard; the comparison always uses just the newest
        /// record. True means the current machine and user already made the latest stamp, which
        /// leads AddWatermark to refresh that record instead of appending.
        /// </summary>
        private Boolean CheckLastRecord(PdfDocument pDocument, int iTotNumberOfRecord, String hostName, String userName,String macAddres,String ipAddress,String timeStamp,String customString)
        {
            if ((0 == iTotNumberOfRecord) || (pDocument == null))
            {
                return false;
            }

            if (!(pDocument.Info.Elements.ContainsKey("/WaterMarks")))
            {
                return false;    //No water mark record exits.
            }
            List<Dictionary<string, string>> lstLastNRecord  = GetLastNRecords(pDocument, 0x01);  // Only the latest record is compared
            // GetLastNRecords returns an empty list when /WaterMarks is not a dictionary or has no
            // entries, and that case falls out here as no match.
            if (lstLastNRecord.Count != 1)
            {
                return false;
            }

            if(!IsWaterMarkEqual(lstLastNRecord, hostName, userName,macAddres, ipAddress,customString,timeStamp))
            {
                return false;  // Record not found for given host name, user name and mac address.
            }

            return true;
        }

        /// <summary>
        /// Rewrites TS and LastImageIdAdded in the newest record instead of adding one. It finds
        /// that record by the key /WaterMark plus the entry count, relying on AddWaterMarkHistory
        /// having numbered keys 1 to count. Example: with three entries, /WaterMark3 is updated.
        /// </summary>
        private Boolean UpdateWaterMarkHistory(ref PdfDocument pDocument, ref WatermarkContent watermarkContent, String strImageId)
        {
            if (!(pDocument.Info.Elements.ContainsKey("/WaterMarks")))
            {
                return false;
            }
            PdfDictionary WmMainRecord = pDocument.Info.Elements["/WaterMarks"] as PdfDictionary;
            int iTotNumberOfRecord = WmMainRecord.Elements.Count();
            if (0 >= iTotNumberOfRecord)
            {
                return false;  // Water mark main record is empty.
            }

            // update time stamp in last updated record.
            PdfDictionary latestWmRecord = (PdfDictionary)WmMainRecord.Elements["/WaterMark" + iTotNumberOfRecord.ToString()];
            if (0 >= latestWmRecord.Elements.Count())
            {
                return false; // Water mark record is empty.
            }
            latestWmRecord.Elements["/TS"] = new PdfString(watermarkContent.GetTimeStamp());
            latestWmRecord.Elements["/LastImageIdAdded"] = new PdfString(strImageId);

            return true;        
        }

        /// <summary>
        /// Appends a record for the current machine and user, creating the /WaterMarks dictionary
        /// on first use. It returns false only if the record or the WatermarkContent cannot be
        /// created.
        /// </summary>
        private Boolean AddWaterMarkHistory(ref PdfDocument pDocument, String strImageId)
        {
            PdfDictionary WmMainRecord;
            if (pDocument.Info.Elements.ContainsKey("/WaterMarks"))
            {
                WmMainRecord = pDocument.Info.Elements["/WaterMarks"] as PdfDictionary;
            }
            else
            {
                WmMainRecord = new PdfDictionary();
                pDocument.Info.Elements["/WaterMarks"] = WmMainRecord;
            }

            PdfDictionary WmCurRecord;
            try
            {
                WmCurRecord = new PdfDictionary(pDocument);
            }
            catch (Exception)
            {
                return false;
            }

            WatermarkContent watermarkContent;
            try
            {
                watermarkContent = new WatermarkContent();
            }
            catch (Exception)
            {
                return false;
            }

            // Add details of watermark to current record
            WmCurRecord.Elements["/IP"] = new PdfString(watermarkContent.GetIPAddress());
            WmCurRecord.Elements["/MAC"] = new PdfString(watermarkContent.GetMacAddress());
            WmCurRecord.Elements["/TS"] = new PdfString(watermarkContent.GetTimeStamp());
            WmCurRecord.Elements["/Host"] = new PdfString(watermarkContent.GetHostName());
            WmCurRecord.Elements["/UserName"] = new PdfString(watermarkContent.GetUserName());

            // ADD history count.
            WmCurRecord.Elements["/HISTCNT"] = new PdfString(DocumentWatermark.GetWatermarkAttributes().GetHistoryCount().ToString());
            WmCurRecord.Elements["/CustomWMString"] = new PdfString(DocumentWatermark.GetWatermarkAttributes().GetCustomWatermarkText());
            WmCurRecord.Elements["/LastImageIdAdded"] = new PdfString(strImageId);      

            // Add record to watermark main (History)
            int iTotNumberOfRecord = WmMainRecord.Elements.Count();
            // While fewer records exist than the history count allows, the new record takes the
            // next number. Example: with 2 records and a history count of 3, it is stored as
            // /WaterMark3.
            if (DocumentWatermark.GetWatermarkAttributes().GetHistoryCount() > iTotNumberOfRecord)
            {
                iTotNumberOfRecord++;
                WmMainRecord.Elements["/WaterMark" + iTotNumberOfRecord.ToString()] = WmCurRecord;
            }
            else
            {
                // Otherwise the history is full. Each key takes the record of the key after it in
                // enumeration order, the oldest record drops out, and the new record goes under
                // the last key. Example with three keys: WaterMark1 gets record 2, WaterMark2 gets
                // record 3, and WaterMark3 gets the new record. The keys are copied to a list
                // first so the loop does not assign into the dictionary while enumerating its
                // keys.
                List<String> listOfKey = new List<String>();
                foreach (String key in WmMainRecord.Elements.Keys)
                {
                    listOfKey.Add(key);
                }
                int iCount = listOfKey.Count();
                for (int i = 0; i < iCount - 1; i++)
                {
                    WmMainRecord.Elements[listOfKey[i]] = WmMainRecord.Elements[listOfKey[i + 1]];
                }
                WmMainRecord.Elements[listOfKey.Last()] = WmCurRecord;
            }

            return true;
        }

        /// <summary>
        /// Returns up to N records as string dictionaries, newest first, by walking the /WaterMarks
        /// entries from the last position backwards. Example: five records and N of 2 give the
        /// records at positions 4 and 3, in that order, so index 0 is the newest. An N of zero or
        /// below, a null document, or a missing or non-dictionary /WaterMarks entry gives an empty
        /// list; the method never returns null.
        /// </summary>
        private List<Dictionary<string, string>> GetLastNRecords(PdfDocument pDocument, int iTotNumberOfRecord)
        {
            List<Dictionary<string, string>>resultStringEntryList = new List<Dictionary<string, string>>();

            if ((0 == iTotNumberOfRecord) || (pDocument == null))
            {
                return resultStringEntryList;
            }

            if (!(pDocument.Info.Elements.ContainsKey("/WaterMarks")))
            {
                return resultStringEntryList;    //No water mark record exits.
            }

            PdfDictionary WmMainRecord = pDocument.Info.Elements["/WaterMarks"] as PdfDictionary;
            if (WmMainRecord == null)
            {
                return resultStringEntryList;
            }

            // Get last N records from water mark.
            List<string> resultKeyEntryList = new List<string>();
            int iTotRecord = WmMainRecord.Elements.Count();
            int iRemainingRecordToRead = iTotNumberOfRecord;
            for (int i = iTotRecord - 1; i >= 0; i--)
            {
                if (iRemainingRecordToRead <= 0)
                {
                    break;
                }
                iRemainingRecordToRead--;
                var item = WmMainRecord.Elements.ElementAt(i);
                resultKeyEntryList.Add(item.Key);
            }

            foreach (String key in resultKeyEntryList)
            {                
                Dictionary<string, string> lastNRecords = new Dictionary<string, string>();
                PdfDictionary dic = (PdfDictionary)WmMainRecord.Elements[key];
                foreach (KeyValuePair<string, PdfItem> values in dic)
                {
                    // Strips the leading slash of each PDF name, so /Host becomes Host as the
                    // comparisons expect. Values that are not PDF strings are stored as the text
                    // (null).
                    lastNRecords.Add(values.Key.Remove(0, 1), (values.Value as PdfString)?.Value ?? "(null)");
                }                
                resultStringEntryList.Add(lastNRecords);
            }
            return resultStringEntryList;
        }
                
        /// <summary>
        /// Builds the text to draw: the text WatermarkContent makes from the newest VisibilityCount
        /// - 1 history records, then a newline, then the current machine's line. Example: a
        /// visibility count of 3 shows two earlier stamps above the current one, while a count of 1
        /// asks for zero records and shows only the current line.
        /// </summary>
        String GetWaterMarkString(PdfDocument pDocument, FileTypeEnum enumFileType, ref WatermarkContent watermarkContent)
        {
            String strWaterMarkString = "";
            String strCurWatermarkString = watermarkContent.GetWatermarkString(enumFileType);
            // An empty current line yields an empty result, which makes AddWatermark stop without
            // saving.
            if(strCurWatermarkString.Length == 0)
            {
                return strWaterMarkString;
            }

            WatermarkAttributes attributes = DocumentWatermark.GetWatermarkAttributes();
            List<Dictionary<String, String>> lstLastNRecord = GetLastNRecords(pDocument, attributes.GetVisibilityCount() - 1);
            if (lstLastNRecord == null || lstLastNRecord.Count()==0)
            {
                strWaterMarkString = strCurWatermarkString;
            }
            else
            {
                strWaterMarkString = watermarkContent.GetWatermarkString(enumFileType, lstLastNRecord);
                // If the history produces no text, only the current line is drawn.
                if (strWaterMarkString.Length == 0)
                {
                    strWaterMarkString = strCurWatermarkString;
                }
                else
                {
                    strWaterMarkString += "\n";
                    strWaterMarkString += strCurWatermarkString;
                }
            }
            return strWaterMarkString;
        }

        /// <summary>
        /// Returns false on a missing file, a header version below 1.3, an open failure, empty
        /// watermark text, or any drawing or save failure; the file is overwritten in place only on
        /// success. The version check runs before the try block, so an exception while reading the
        /// file there reaches the caller instead of becoming false.
        /// </summary>
        public Boolean AddWatermark(String strFilePath, FileTypeEnum enumFileType)
        {
            PdfDocument pDocument;
            String strWaterMarkString;
            String strImageId = "";

            //Here we have used both try catch and many return function because we want to leave unconditionally for faster exit.
            if (!File.Exists(strFilePath))
            {
                return false;
            }

            //Check if the PDF version is at least 1.3
            if (!IsPdfVersionAtLeast(strFilePath, 1.3))  // PdfSharp supports PDF version 1.3 upwards
            {
                return false; 
            }
      
            try
            {
                
                WatermarkContent watermarkContent = new WatermarkContent();

                try
                {
                    pDocument = PdfReader.Open(strFilePath, PdfDocumentOpenMode.Modify);
                }
                catch (Exception)
                {
                    return false;
                }

                strWaterMarkString = GetWaterMarkString(pDocument, enumFileType,ref watermarkContent);

                if (0 >= strWaterMarkString.Length)
                {
                    pDocument.Close();
                    return false;
                }

                // First Step Retrieve the last record and image id.
                strImageId = "";
                WatermarkAttributes attributes = DocumentWatermark.GetWatermarkAttributes();
                // Only index 0, the newest record, is used. Its LastImageIdAdded names the image
                // drawn by the previous run, which is removed before the new one is drawn. With no
                // history, strImageId stays empty and nothing is removed.
                List<Dictionary<String, String>> lstLastNRecord = GetLastNRecords(pDocument, attributes.GetVisibilityCount());
                if (lstLastNRecord!=null && lstLastNRecord.Count() != 0)
                {
                    lstLastNRecord[0].TryGetValue("LastImageIdAdded", out strImageId);                   
                }

                // A match against the newest record on the enabled fields refreshes that record;
                // otherwise a new record is appended. Both paths draw the image again.
                if (CheckLastRecord(pDocument, 1, watermarkContent.GetHostName(), watermarkContent.GetUserName(), watermarkContent.GetMacAddress(), watermarkContent.GetIPAddress(),watermarkContent.GetTimeStamp(), DocumentWatermark.GetWatermarkAttributes().GetCustomWatermarkText()))  // Last record is same as current one
                {
                    if (!UpdateWmToPdf(pDocument, strWaterMarkString, enumFileType, strImageId, ref watermarkContent))
                    {
                        pDocument.Close();
                        return false;
                    }
                }
                else
                {
                    if (!AddWmToPdf(pDocument, strWaterMarkString, enumFileType, strImageId))
                    {
                        pDocument.Close();
                        return false;                
                    }
                }

                pDocument.Save(strFilePath);
                pDocument.Close();

            }
            catch (Exception )
            {
                return false;
            }

            return true; 
        }
        
        /// <summary>
        /// Draws the watermark the same way as AddWmToPdf, but records it by updating the newest
        /// history record. Any exception returns false, including the case where the first page
        /// shows no new image name.
        /// </summary>
        private bool UpdateWmToPdf(PdfDocument pDocument, String strWaterMrkToAdd, FileTypeEnum enumFileType, string strImageId, ref WatermarkContent watermarkContent)
        {
            try
            {
                // GENERATE AN IMAGE FILE USING WATER MARK TEXT.
                Bitmap bmp = WatermarkHelper.GetImageFromText(strWaterMrkToAdd);
                
                XImage img;
                MemoryStream newMemStream = new MemoryStream();
                bmp.Save(newMemStream, System.Drawing.Imaging.ImageFormat.Png);
                bmp.Dispose();
                newMemStream.Position = 0;
                img = XImage.FromStream(newMemStream);

                // Converts pixels to points (1/72 inch) using the bitmap's resolution. Example:
                // 300 px wide at 96 dpi gives 300 * 72 / 96 = 225 points.
                double imgWidthInPoints = img.PixelWidth * 72 / img.HorizontalResolution;
                double imgHeightInPoints = img.PixelHeight * 72 / img.VerticalResolution;

                // Data in meta data pertains to first page only.
                // If the first page has the pic/text already then remove that pic/text first.
                if (0 < strImageId.Length)
                {
                    // Removes the previous run's image by resource name from every page, so stamps
                    // replace each other rather than pile up.
                    RemoveImgFromPage(pDocument, strImageId);
                }
                PdfPage firstPage = pDocument.Pages[0];
                // Takes the first page's image names before drawing; comparing them with the names
                // after drawing reveals the name given to the new image.
                List<String> ListOfImgIdBefore = GetListOfImgId(firstPage);

                // Draw same image on all pages.
                foreach (PdfPage page in pDocument.Pages)
                {
                    // Get an XGraphics object for drawing on the page
                    double XaxisMarkImage = (page.Width.Point - imgWidthInPoints) / 2;
                    // Centers the image. Example: on a 595 by 842 point page with a 225 by 100
                    // point image, the origin is (185, 371). An image larger than the page gets a
                    // negative offset and extends past the edges.
                    double YaxisMarkImage = (page.Height.Point - imgHeightInPoints) / 2;
                    XGraphics xgrfx = XGraphics.FromPdfPage(page);
                    xgrfx.DrawImage(img, XaxisMarkImage, YaxisMarkImage, imgWidthInPoints, imgHeightInPoints);
                    xgrfx.Dispose();
                }

                // Get list of image after adding 
                PdfPage firstPageAfterUpdate = pDocument.Pages[0];

                /* Get diff to get the new image added */
                {
                    // Takes the first name present after drawing but not before, and stores it as
                    // LastImageIdAdded so the next run can remove this image.
                    List<string> listDif = GetListOfImgId(firstPageAfterUpdate).Except(ListOfImgIdBefore).ToList();
                    strImageId = listDif.ElementAt(0);
                }

                // Both outcomes of the history update lead to true, so only an exception makes
                // this method return false.
                if (UpdateWaterMarkHistory(ref pDocument, ref watermarkContent, strImageId))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Draws the watermark like UpdateWmToPdf, using the same point conversion and centering,
        /// but appends a new history record for the new image. The result of AddWaterMarkHistory is
        /// not checked, so only an exception makes this method return false.
        /// </summary>
        private bool AddWmToPdf(PdfDocument pDocument, String strWaterMrkToAdd, FileTypeEnum enumFileType, String strImageId)
        {
            try
            {
                // GENERATE AN IMAGE FILE USING WATER MARK TEXT.

                Bitmap bmp = WatermarkHelper.GetImageFromText(strWaterMrkToAdd);
                XImage img;
                MemoryStream newMemStream = new MemoryStream();
                bmp.Save(newMemStream, System.Drawing.Imaging.ImageFormat.Png);
                bmp.Dispose();
                newMemStream.Position = 0;
                img = XImage.FromStream(newMemStream);

                double imgWidthInPoints = img.PixelWidth * 72 / img.HorizontalResolution;
                double imgHeightInPoints = img.PixelHeight * 72 / img.VerticalResolution;

                // Data in meta data pertains to first page only.
                // If the first page has the pic/text already then remove that pic/text first.
                if (0 < strImageId.Length)
                {
                    RemoveImgFromPage(pDocument, strImageId);
                }
                PdfPage firstPage = pDocument.Pages[0];
                List<String> ListOfImgIdBefore = GetListOfImgId(firstPage);

                // Draw same image on all pages.
                foreach (PdfPage page in pDocument.Pages)
                {
                    // Get an XGraphics object for drawing on the page
                    double XaxisMarkImage = (page.Width.Point - imgWidthInPoints) / 2;
                    double YaxisMarkImage = (page.Height.Point - imgHeightInPoints) / 2;
                    XGraphics xgrfx = XGraphics.FromPdfPage(page);
                    xgrfx.DrawImage(img, XaxisMarkImage, YaxisMarkImage, imgWidthInPoints, imgHeightInPoints);
                    xgrfx.Dispose();
                }

                // Get list of image after adding 
                PdfPage firstPageAfterUpdate = pDocument.Pages[0];

                /* Get diff to get the new image added so that it can be recorded in the history */
                List<string> listDif = GetListOfImgId(firstPageAfterUpdate).Except(ListOfImgIdBefore).ToList();
                // Throws when drawing added no new image name to the first page; the catch turns
                // that into false.
                String strDifImgId = listDif.ElementAt(0);
                AddWaterMarkHistory(ref pDocument, strDifImgId);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
        
        /// Removes the existing pic/text already present
        PdfDocument RemoveImgFromPage(PdfDocument pPdfDoc, String strImageId)
        {
            List<string> listOfImgDeleted = new List<string>();
            try
            {
                // The history records only the first page's name, but that name is removed from
                // every page's XObject dictionary wherever it occurs. Pages without Resources or
                // XObject are skipped.
                foreach (PdfPage pdfPage in pPdfDoc.Pages)
                {
                    PdfDictionary resources = pdfPage.Elements.GetDictionary("/Resources");
                    if (resources != null)
                    {
                        PdfDictionary xObjects = resources.Elements.GetDictionary("/XObject");
                        if (xObjects != null)
                        {
                            xObjects.Elements.Remove(strImageId);
                        }
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }

            return pPdfDoc;
        }

        /// <summary>
        /// Lists resource names in the page's XObject dictionary whose entries are indirect
        /// references to dictionaries with Subtype /Image. Forms and directly embedded dictionaries
        /// are left out, and a page without Resources or XObject yields an empty list.
        /// </summary>
        List<String> GetListOfImgId(PdfPage page)
        {
            List<String> listImage = new List<string>();

            PdfDictionary resources = page.Elements.GetDictionary("/Resources");
            if (resources != null)
            {
                PdfDictionary xObjects = resources.Elements.GetDictionary("/XObject");
                if (xObjects != null)
                {
                    foreach (var item in xObjects.Elements)
                    {
                        PdfReference reference = item.Value as PdfReference;
                        if (reference != null)
                        {
                            PdfDictionary xObject = reference.Value as PdfDictionary;
                            if ((xObject != null) && (xObject.Elements.GetString("/Subtype").CompareTo("/Image") == 0))
                            {
                                listImage.Add(item.Key);
                            }
                        }
                    }
                }
            }
            return listImage;
        }
        
        /// <summary>
        /// Returns NOT_WATERMARKED when the file fails the version check, cannot be opened, or has
        /// no /WaterMarks dictionary or no records in it. Otherwise it compares the newest record
        /// with this machine and reports same or different MAC. Unlike CheckLastRecord, this
        /// ignores the WaterMarkFlags settings and the user name.
        /// </summary>
        public ErrorCodeEnum IsWatermarkedDocument(String filePath, FileTypeEnum fileType)
        { 
            ErrorCodeEnum retVal = ErrorCodeEnum.ERROR_QHWM_NOT_WATERMARKED;
            PdfDocument pDocument;

            //Here we have used both try catch and many return function because we want to leave unconditionally for faster exit.
            try
            {
                //Check if the PDF version is at least 1.3
                if (!IsPdfVersionAtLeast(filePath, 1.3))  // PdfSharp supports PDF version 1.3 upwards
                {
                    return retVal;
                }
                pDocument = PdfReader.Open(filePath, PdfDocumentOpenMode.ReadOnly);
            }
            catch (Exception)
            {
                return retVal;
            }

            if (!(pDocument.Info.Elements.ContainsKey("/WaterMarks")))
            {
                return retVal;      // No record containing anything to do with watermark.
            }

            if (!(pDocument.Info.Elements["/WaterMarks"] is PdfDictionary))
            {
                return retVal;     //No water mark record exits.
            }

            // Check if last record is present.
            WatermarkContent watermarkContent = new WatermarkContent();
            String strHostName = watermarkContent.GetHostName();
            String strMacAddress = watermarkContent.GetMacAddress();
            String strUserName = watermarkContent.GetUserName();
            String strIpAddress = watermarkContent.GetIPAddress();
            foreach (Dictionary<string, string> record in GetLastNRecords(pDocument, 1))
            {
                // All three fields must match for the same-MAC result. Example: the same MAC and
                // host with a new IP reports DIFF_MAC.
                if (record["MAC"].Equals(strMacAddress) && record["Host"].Equals(strHostName) && record["IP"].Equals(strIpAddress))
                {
                    retVal = ErrorCodeEnum.ERROR_QHWM_ALREADY_WATERMARKED_ON_SAME_MAC;
                }
                else
                {
                    retVal = ErrorCodeEnum.ERROR_QHWM_ALREADY_WATERMARKED_ON_DIFF_MAC;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Reads only the first line of the file and parses the text after %PDF- with invariant
        /// culture. For example, %PDF-1.4 gives 1.4 and passes a minimum of 1.3, while %PDF-1.2
        /// fails. A missing header or an unparsable version returns false. Exceptions from opening
        /// the file are not caught here.
        /// </summary>
        private bool IsPdfVersionAtLeast(String filePath, double minVersion)
        {
            using (StreamReader reader = new StreamReader(filePath))
            {
                String firstLine = reader.ReadLine(); // Read the first line

                if (firstLine != null && firstLine.StartsWith("%PDF-"))
                {
                    double version;
                    // Extract the version from the line (i.e., "%PDF-1.3" -> 1.3)
                    if (double.TryParse(firstLine.Substring(5), System.Globalization.NumberStyles.Any,
                                        System.Globalization.CultureInfo.InvariantCulture, out version))
                    {
                        return version >= minVersion;
                    }
                }
            }

            return false;
        }
    }
}
