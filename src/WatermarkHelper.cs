/*
 * Renders watermark text into a PNG for an Open XML image part, stores text in a custom part of an
 * Open XML package, and keeps a history of WaterMark entries under a WaterMarks root as an XML
 * string. AppendNodeInXMLList adds entries at the end and drops the oldest, so the check methods
 * treat the last element as the newest and scan backward from it. Whether a field takes part in a
 * comparison is decided on each call by IsFlagOn, using the check flags from
 * DocumentWatermark.GetWatermarkAttributes. The same attributes supply the bitmap size, font and
 * color used for rendering. The file helpers return an open stream only when the file's size is
 * within a limit given in KB.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Drawing.Imaging;
using DocumentFormat.OpenXml.Packaging;

namespace RalvaTro
{    
    public class WatermarkHelper
    {
        public static Stream GetStream(String docPath)
        {
            // FileMode.Open throws if the file does not exist; the caller owns the returned stream
            // and must dispose it.
            return File.Open(docPath, FileMode.Open);
        }

        /// <summary>
        /// Draws the text centered on a bitmap whose size, font, size in points, color and position
        /// come from the shared watermark attributes; the caller owns the returned Bitmap.
        /// </summary>
        public static Bitmap GetImageFromText(String txt)
        {
            Bitmap image = null;
            try
            {
                WatermarkAttributes wmAtt = DocumentWatermark.GetWatermarkAttributes();
                image = new Bitmap(wmAtt.width, wmAtt.height);
                using (Graphics g = Graphics.FromImage(image))
                {
                    Font newFont = new Font(wmAtt.fontname, wmAtt.fontsize, FontStyle.Regular);

                    var bounds = g.VisibleClipBounds;
                    var sz = bounds.Size;

                    // The origin is moved to the bitmap's center so that any rotation turns the
                    // text about the middle of the image. For example, a 400x300 bitmap puts the
                    // origin at (200,150).
                    var x = sz.Width / 2;
                    var y = sz.Height / 2;

                    g.TranslateTransform(x, y);

                    // With CenterDiagonal the text runs at 45 degrees, rising from left to right;
                    // other positions draw it horizontally.
                    if (wmAtt.position == Position.CenterDiagonal)
                        g.RotateTransform(-45);
                    
                    SizeF strSize = g.MeasureString(txt, newFont);
                    
                    // Offsetting by half the measured size centers the string on the translated
                    // origin, whether or not it has been rotated.
                    PointF ptFirstLine = new PointF(-strSize.Width / 2, -strSize.Height / 2);

                    SolidBrush brush = new SolidBrush(wmAtt.fontColor);
                    g.DrawString(txt, newFont, brush, ptFirstLine);

                    brush.Dispose();
                    newFont.Dispose();
                    g.Flush();
                    g.Dispose();
                }
            }
            catch(System.Exception ex)  
            {
                throw ex;
            }
            return image;
        }

        public static void GenerateImagePartContent(ImagePart imagePart,
                                                    String watermarkText)
        {
            try
            {
                // The bitmap is encoded as PNG in memory, because FeedData takes a stream and
                // replaces the part's existing content.
                Bitmap watermarkImage = GetImageFromText(watermarkText);
                using (MemoryStream newStream = new MemoryStream())
                {
                    watermarkImage.Save(newStream, ImageFormat.Png);
                    watermarkImage.Dispose();
                    // Saving leaves the position at the end of the stream; without this reset
                    // FeedData would read nothing.
                    newStream.Position = 0;
                    imagePart.FeedData(newStream);
                }
                
            }
            catch(System.Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns an open stream, or null for an empty path or for a size that IsFileSizeAllowed
        /// rejects. An oversized file is closed before null is returned. FileMode.Open with default
        /// access requests read/write and no sharing, so the open fails if another process holds
        /// the file.
        /// </summary>
        public static Stream CheckFileSizeAndReturnStreamHandle(string filePath, long maxFileSize)
        {
            if (filePath.Length <= 0)
            {
                return null;
            }
            FileStream fs = File.Open(filePath, FileMode.Open);
            if (fs != null)
            {
                if (!IsFileSizeAllowed(fs.Length, maxFileSize))
                {
                    fs.Close();
                    return null;
                }
            }
            else
            {
                return null;
            }

            return fs;
        }

        /// <summary>
        /// Same checks as CheckFileSizeAndReturnStreamHandle, but it opens read-only and shares
        /// read/write access, so a file already open elsewhere can still be read.
        /// </summary>
        public static Stream CheckFileSizeAndReturnStreamHandleEx(string filePath, long maxFileSize)
        {
            if (filePath.Length <= 0)
            {
                return null;
            }
            FileStream fs = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (fs != null)
            {
                if (!IsFileSizeAllowed(fs.Length, maxFileSize))
                {
                    fs.Close();
                    return null;
                }
            }
            else
            {
                return null;
            }

            return fs;
        }
        /// <summary>
        /// The limit is in KB, and the comparison is done in floating point, so a fraction of a KB
        /// over the limit is rejected. With a limit of 2, a 2048-byte file gives 2.0 and is
        /// allowed, while 2049 bytes gives about 2.001 and is refused. An empty file, or a negative
        /// size, is always refused.
        /// </summary>
        public static bool IsFileSizeAllowed(long fileSize, long dbFileSizeInKB)
        {
            if (fileSize <= 0)
            {
                Debug.Write("Invalid file size");
                return false;
            }
            
            if((double)fileSize / 1024 > dbFileSizeInKB)
            {
                Debug.WriteLine("File Size Not Allowed");
                return false;
            }
            else
            {
                Debug.WriteLine("Allowed File Size");
            }
            return true;
        }
        /// <summary>
        /// The record lives in a part with the relationship id renvovoDlpExtProp2024. Returns
        /// false when that part is absent; the reader and its stream are closed after reading.
        /// </summary>
        public static bool GetExtendedData(OpenXmlPart  openXmlPart, ref string data)
        {
            try
            {
                OpenXmlPart oxPart;
                if (!openXmlPart.TryGetPartById("renvovoDlpExtProp2024", out oxPart))
                    return false;
                Stream inStream = oxPart.GetStream();
                StreamReader reader = new StreamReader(inStream);
                data = reader.ReadToEnd();
                reader.Close();
            }
            catch (System.ArgumentOutOfRangeException)
            {
                // An ArgumentOutOfRangeException is reported as absent data instead of being
                // thrown to the caller. In that case, as when the part is missing, the caller's
                // string is left as it was.
                return false;
            }
            return true;

        }

        /// <summary>
        /// Creates the part on first write. When the part already exists, its stream is truncated
        /// and the text written from the start.
        /// </summary>
        public static bool SetExtendedData(OpenXmlPart openXmlPart, string data)
        {
            try 
            {
                OpenXmlPart oxPart;
                if (!openXmlPart.TryGetPartById("renvovoDlpExtProp2024", out oxPart))
                {
                    // Registers a new part under the same fixed relationship id that
                    // GetExtendedData looks up, with content type custom/txt and a .txt extension.
                    ExtendedPart part = openXmlPart.AddExtendedPart("http://schemas.microsoft.com/office/2007/relationships/txt",
                        "custom/txt", ".txt", "renvovoDlpExtProp2024");
                    using (MemoryStream pStream = new MemoryStream())
                    {
                        // StreamWriter over a stream writes UTF-8 without a byte-order mark, so
                        // GetExtendedData's StreamReader decodes the text back unchanged.
                        StreamWriter writer = new StreamWriter(pStream);
                        writer.Write(data);
                        writer.Flush();
                        pStream.Position = 0;
                        part.FeedData(pStream);
                        pStream.Close();
                    }
                }
                else
                {
                    // FileMode.Create truncates the existing part, so text shorter than the old
                    // content leaves no trailing bytes.
                    StreamWriter writer = new StreamWriter(oxPart.GetStream(FileMode.Create));
                    writer.Write(data);
                    writer.Flush();
                    writer.Close();
                }
            }
            catch(System.ArgumentOutOfRangeException)
            {
                // An ArgumentOutOfRangeException is handled by adding the part and writing the
                // data, as in the first branch. The method returns true unless another exception
                // type escapes.
                ExtendedPart part = openXmlPart.AddExtendedPart("http://schemas.microsoft.com/office/2007/relationships/txt",
                            "custom/txt", ".txt", "renvovoDlpExtProp2024");
                using(MemoryStream pStream=new MemoryStream())
                {
                    StreamWriter writer = new StreamWriter(pStream);
                    writer.Write(data);
                    writer.Flush();
                    pStream.Position = 0;
                    part.FeedData(pStream);
                    pStream.Close();
                }

            }
            return true;
        }
        /// <summary>
        /// The result is carried in ErrorNum; every path that returns gives true. Only the last
        /// WaterMark entry is inspected. Its MAC, Host, UserName and IP fields are compared in that
        /// order, each only when its flag is on, and the first enabled mismatch decides the code.
        /// For example, if the MAC matches but Host differs with the HostName flag set, the code
        /// becomes ERROR_QHWM_ALREADY_WATERMARKED_ON_DIFF_MAC.
        /// </summary>
        public static bool IsWatermarked(string strXmlData, string strHostName, string strMacAdd, string strUserName, string strIpAddress, ref ErrorCodeEnum ErrorNum)
        {
            string strHost = "";
            string strUser = "";
            string strMac = "";
            string strIp = "";

           XDocument xDoc = XDocument.Parse(strXmlData);
            XElement xLastWatermark = xDoc.Element("WaterMarks").Elements("WaterMark").ToList().Last();
            if (xLastWatermark != null)
            {
                foreach (XElement xItem in xLastWatermark.Elements())
                {
                    if (xItem.Name == "MAC") strMac = xItem.Value;
                    else if (xItem.Name == "Host") strHost = xItem.Value;
                    else if (xItem.Name == "UserName") strUser = xItem.Value;
                    else if (xItem.Name == "IP") strIp = xItem.Value;                    
                }
            }
            else
            {
                Console.WriteLine("No child Elements");
                ErrorNum = ErrorCodeEnum.ERROR_QHWM_NOT_WATERMARKED;
                return true;
            }

            // This is the default code. It stays in place when no enabled field differs, for
            // example when no check flags are set at all.
            ErrorNum = ErrorCodeEnum.ERROR_QHWM_ALREADY_WATERMARKED_ON_SAME_MAC;
            if (strMac != strMacAdd && IsFlagOn((int)WaterMarkFlags.MacAddress))
            {
                ErrorNum = ErrorCodeEnum.ERROR_QHWM_ALREADY_WATERMARKED_ON_DIFF_MAC;
                return true;
            }
            if (strHost != strHostName && IsFlagOn((int)WaterMarkFlags.HostName))
            {
                ErrorNum = ErrorCodeEnum.ERROR_QHWM_ALREADY_WATERMARKED_ON_DIFF_MAC;
                return true;
            }
            if (strUser != strUserName && IsFlagOn((int)WaterMarkFlags.UserName))
            {
                ErrorNum = ErrorCodeEnum.ERROR_QHWM_ALREADY_WATERMARKED_ON_DIFF_MAC;
                return true;
            }

            if (strIpAddress != strIp && IsFlagOn((int)WaterMarkFlags.IP))
            {
                ErrorNum = ErrorCodeEnum.ERROR_QHWM_ALREADY_WATERMARKED_ON_SAME_MAC;
                return true;
            }

            return true;
        }

        /// <summary>
        /// Returns up to iNoRecordVisible entries, newest first, each as a map from child element
        /// name to its text. A count of 0 or less gives an empty list without parsing. If one entry
        /// has two children with the same name, Dictionary.Add throws.
        /// </summary>
        public static List<Dictionary<string, string>> GetLastRecord(string strXmlData, int iNoRecordVisible)
        {
            List<Dictionary<string, string>> lstRecords = new List<Dictionary<string, string>>();
            if (iNoRecordVisible <= 0)
                return lstRecords;

            List<XElement> xWatermarks = XDocument.Parse(strXmlData).Element("WaterMarks").Elements("WaterMark").Reverse().Take(iNoRecordVisible).ToList();
            if (xWatermarks != null && xWatermarks.Any())
            {
                foreach (XElement xWatermark in xWatermarks)
                {
                    Dictionary<string, string> dict = new Dictionary<string, string>();
                    foreach (XElement xItem in xWatermark.Elements())
                    {
                        dict.Add(xItem.Name.ToString(), xItem.Value);
                    }
                    lstRecords.Add(dict);
                }
                return lstRecords;
            }
           
            return lstRecords;
        }

        /// <summary>
        /// Returns true when any of the newest iNoOfRecordsToCompare entries matches the given
        /// values on every enabled field. Note that IsEqualWaterMarkElements takes host, IP, MAC,
        /// user in a different order from this method's parameters.
        /// </summary>
        public static bool CheckLastRecord(string strXmlData, int iNoOfRecordsToCompare, string hostName, string userName, string macAddress,
                                           string ipAddress, string timeStamp, string custString)
        {
            if (iNoOfRecordsToCompare <= 0)
                return false;

            List<XElement> xWatermarks = XDocument.Parse(strXmlData).Element("WaterMarks").Elements("WaterMark").Reverse().Take(iNoOfRecordsToCompare).ToList();
            if (xWatermarks != null && xWatermarks.Any())
            {
                foreach (XElement xWatermark in xWatermarks)
                {
                    if (IsEqualWaterMarkElements(xWatermark, hostName, ipAddress, macAddress, userName, timeStamp, custString)) return true;               
                }
                
            }
            return false;
        }
        
        /// <summary>
        /// Overwrites the TS value of the newest entry and returns the re-serialized document.
        /// XDocument.ToString omits any XML declaration and reformats the text. An empty input
        /// returns an empty string, and an entry without TS is returned with its values unchanged.
        /// </summary>
        public static string UpdateLastRecord(string strXmlData, string timeStamp)
        {
            if (strXmlData.Length <= 0)
                return "";

            XDocument xDoc = XDocument.Parse(strXmlData);

            List<XElement> xWatermarks = xDoc.Element("WaterMarks").Elements("WaterMark").Reverse().Take(1).ToList();

            if (xWatermarks != null && xWatermarks.Any())
            {
                foreach (XElement xWatermark in xWatermarks)
                {
                    foreach (XElement xItem in xWatermark.Elements())
                    {
                        if (xItem.Name == "TS")
                        {
                            xItem.Value = timeStamp;
                            break;
                        }
                    }
                }
            }
            return xDoc.ToString();           
        }

        /// <summary>
        /// All bits of flag must be set in the configured check flags; for example, flags 0b0101
        /// with flag 0b0100 gives 0b0100 and returns true. The attributes are fetched again on
        /// every call.
        /// </summary>
        public static bool IsFlagOn(int flag)
        {
            WatermarkAttributes wmAtt = DocumentWatermark.GetWatermarkAttributes();
            if ((wmAtt.GetwatermarkCheckFlags() & flag) == flag)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A missing child compares as an empty string, and fields whose flag is off are ignored.
        /// So when no flags are set, any entry that has children matches. An entry with no children
        /// never matches.
        /// </summary>
        public static bool IsEqualWaterMarkElements(XElement xElement, string hostName, string ipAddress, string macAddress, string userName,
                                                    string timeStamp,string customString)
        {
            //if the record has no child element
            if (!xElement.HasElements)
            {
                return false;
            }
            string strHostName = "";
            string strMac = "";
            string strIp = "";
            string strTs = "";
            string strUser = "";
            string strCustmString = "";

            WatermarkAttributes wmAtt = DocumentWatermark.GetWatermarkAttributes();
            foreach (XElement xItem in xElement.Elements())
            {
                if (xItem.Name == "MAC") strMac = xItem.Value;
                else if (xItem.Name == "IP") strIp = xItem.Value;
                else if (xItem.Name == "TS") strTs = xItem.Value;
                else if (xItem.Name == "Host") strHostName = xItem.Value;
                else if (xItem.Name == "UserName") strUser = xItem.Value;
                else if (xItem.Name == "CustomWMString") strCustmString = xItem.Value;
            }

            if (strHostName != hostName && IsFlagOn((int)WaterMarkFlags.HostName))
            {
                return false;
            }
            if (ipAddress != strIp && IsFlagOn((int)WaterMarkFlags.IP))
            {
                return false;
            }
            if (strMac != macAddress && IsFlagOn((int)WaterMarkFlags.MacAddress))
            {
                return false;
            }
            if (timeStamp != strTs && IsFlagOn((int)WaterMarkFlags.TimeStamp))
            {
                return false;
            }
            if (strUser != userName && IsFlagOn((int)WaterMarkFlags.UserName))
            {
                return false;
            }
            if (customString != strCustmString && IsFlagOn((int)WaterMarkFlags.CustomWMText))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Scans every entry, newest first, and returns true on the first entry that
        /// IsEqualWaterMarkElements accepts. Empty input or a root with no WaterMark children gives
        /// false.
        /// </summary>
        public static bool CheckIsWaterMarked(string strData, string hostName, string ipAddress, string macAddress, string userName,
                                              string timeStamp, string customString)
        {
            if (strData.Length == 0)
            {
                return false;
            }
            List<XElement> xWatermarks = XDocument.Parse(strData).Element("WaterMarks").Elements("WaterMark").Reverse().ToList();

            if (xWatermarks.Count <= 0)
            {
                return false;
            }
            if (xWatermarks != null && xWatermarks.Any())
            {
                foreach (XElement xWatermark in xWatermarks)
                {
                    if (IsEqualWaterMarkElements(xWatermark, hostName, ipAddress, macAddress, userName, timeStamp, customString))
                        return true;
                }
            }

            return false;

        }

        /// <summary>
        /// Returns the updated XML string. Empty input starts a new WaterMarks document holding
        /// just this entry. Children are always written in the order TS, IP, MAC, Host, UserName,
        /// CustomWMString.
        /// </summary>
        public static string AppendNodeInXMLList(string strXMLData, string macAddress, string ipAddress, string Ts, string hostName, string userName,
                                                 int iHistoryToMaintain,string strCustomWM)
        {
            if (strXMLData.Length == 0)
            {
                XElement xWatermarks = new XElement("WaterMarks");

                XElement xWatermark = new XElement("WaterMark",
                     new XElement("TS", Ts),
                     new XElement("IP", ipAddress),
                     new XElement("MAC", macAddress),
                     new XElement("Host", hostName),
                     new XElement("UserName", userName),
                     new XElement("CustomWMString", strCustomWM));

                xWatermarks.Add(xWatermark);

                XDocument xDocNew = new XDocument(xWatermarks);

                return xDocNew.ToString();

            }
            else
            {
                XDocument xDoc = XDocument.Parse(strXMLData);
                XElement xRoot = xDoc.Element("WaterMarks");
                // A document without a WaterMarks root counts as zero entries.
                int iCount = xRoot == null ? 0 : xRoot.Elements("WaterMark").Count();
                // At or above the history limit, only the first entry in document order, which is
                // the oldest, is removed before the new one is added. For example, with a limit of
                // 3 and 3 entries, one is removed and one added, so the count stays at 3. With a
                // limit of 0 and no entries, nothing can be removed and an empty string is
                // returned.
                if (iCount >= iHistoryToMaintain)
                {
                    XElement xWaterMark = xDoc.Descendants("WaterMark").FirstOrDefault();
                    if (xWaterMark != null)
                    {
                        xWaterMark.Remove();
                    }
                    else { return ""; }

                    }


                XElement xWatermark = new XElement("WaterMark",
                     new XElement("TS", Ts),
                     new XElement("IP", ipAddress),
                     new XElement("MAC", macAddress),
                     new XElement("Host", hostName),
                     new XElement("UserName", userName),
                     new XElement("CustomWMString", strCustomWM));
                // The new entry is appended to whatever element is the document root, so it
                // becomes the last and therefore newest entry.
                xDoc.Root.Add(xWatermark);
                return xDoc.ToString();
            }





        }
    }
}
