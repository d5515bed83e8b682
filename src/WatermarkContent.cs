/*
 * Builds the watermark text stamped into documents from machine and user details and the shared
 * watermark settings. The constructor captures IP, MAC, host, user and timestamp once.
 * GetWatermarkString(fileType) combines those values, while the list overload rebuilds text from
 * dictionaries of stored values, one line per distinct entry. The display-text flags decide which
 * fields appear, in the fixed order timestamp, IP, MAC, host and user, custom text, and every
 * setting is read through DocumentWatermark.GetWatermarkAttributes, which returns a fresh copy on
 * each call. FormatWatermark then wraps the result at the configured line length.
 */
using System;
using System.Collections.Generic;

namespace RalvaTro
{
    sealed class WatermarkContent
    {
        /// <summary>
        /// Fixed at construction, so every string built by one instance shows the same timestamp
        /// and identity.
        /// </summary>
        readonly String ip = null;
        readonly String mac = null;
        readonly String host = null;
        readonly String user = null;
        readonly String ts = null;

        public WatermarkContent()
        {
            ip = Environment.GetIPAddress();
            mac = Environment.GetMacAddress();
            host = Environment.GetHostName();
            user = Environment.GetUserName();
            /* In case of domain user, user will have domain\user format */
            if (user.StartsWith(host + "\\"))
            {
                user = user.Substring((host.Length + 1));
            }
            ts = Environment.GetTimeStamp();
        }

        public string GetHostName()
        {
            return host;
        }
        #region API
        /// <summary>
        /// Get IP Address.
        /// </summary>
        /// <returns> Ip Address is string format </returns>

        public string GetIPAddress()
        {
            return ip;
        }

        /// <summary>
        /// Get Mac address of the Machine.
        /// </summary>
        public string GetMacAddress()
        {
            return mac;
        }

        /// <summary>
        /// Get Time Stamp
        /// </summary>
        public string GetTimeStamp()
        {
            return ts;
        }

        /// <summary>
        /// Get User, who is currently logged in. 
        /// </summary>
        public string GetUserName()
        {
            return user;
        }

        public bool IsFlagOn(int flag)
        {
            // Reads the display-text flags afresh on each call; every bit of flag must be set for
            // true.
            if ((((int)DocumentWatermark.GetWatermarkAttributes().GetWaterMarkDisplayTextFlags()) & flag) == flag)
            {
                return true;
            }
            return false;
        }

        public static string Truncate(string value, int maxLength)
        {
            // A null value makes this lifted comparison false, so it falls through and returns
            // "... ". For example, Truncate("workstation", 4) returns "work... ", with the marker
            // and its trailing space adding four characters beyond maxLength.
            if ((value?.Length) <= maxLength)
            {
                return value;
            }
            return (value?.Substring(0, maxLength)) + "... ";
        }

        /// <summary>
        /// Cuts line into pieces of the configured break-line size, ignoring word boundaries. With
        /// size 4, abcdefghij becomes abcd\nefgh\nij, and abcdefgh becomes abcd\nefgh with no
        /// trailing newline.
        /// </summary>
        public static string GetWaterMarkTextWithLineBreak(string line)
        {
            string watermarkText = "";
            string remainingLine = line;
            int breakPoint = 0;
            while (remainingLine.Length > DocumentWatermark.GetWatermarkAttributes().GetWaterMarkBreakLineMaxSize())
            {
                // breakPoint moves in step with remainingLine, so the piece taken from line at
                // breakPoint equals the start of remainingLine.
                watermarkText += (line.Substring(breakPoint, DocumentWatermark.GetWatermarkAttributes().GetWaterMarkBreakLineMaxSize()) + "\n");
                breakPoint += DocumentWatermark.GetWatermarkAttributes().GetWaterMarkBreakLineMaxSize();
                remainingLine = remainingLine.Substring(DocumentWatermark.GetWatermarkAttributes().GetWaterMarkBreakLineMaxSize());
            }
            if (remainingLine.Length > 0)
            {
                watermarkText += remainingLine;
            }
            return watermarkText;
        }

        /// <summary>
        /// Word-wraps text. Tokens are split on single spaces and empty ones from repeated spaces
        /// are dropped; a new line starts when adding the next word would pass iLineBreakPos, and a
        /// word longer than the limit stays whole on its own line.
        /// </summary>
        static String FormatWatermark(String strWaterMarkText, int iLineBreakPos)
        {

            string[] splitLine = strWaterMarkText.Split(' ');
            string lineToCheck = "";
            string finalLine = "";
            foreach (string word in splitLine)
            {
                if (word.Length != 0)
                {
                    // The measured length includes the space after the previous word. With a limit
                    // of 8, ab cdef ghij keeps ab cdef (7) on the first line and puts ghij on the
                    // second.
                    if ((lineToCheck + word).Length > iLineBreakPos && lineToCheck.Length > 0)
                    {
                        finalLine += lineToCheck.Trim() + "\n";
                        lineToCheck = word + " ";
                    }
                    else
                    {
                        lineToCheck += word + " ";
                    }
                }
            }

            if (lineToCheck.Length > 0)
            {
                finalLine += lineToCheck.Trim();
            }
            return finalLine;
        }

        public String GetWaterMarkStringFromDictionary(Dictionary<string, string> waterMarkMap, FileTypeEnum fileType)
        {

            string stripWaterMarkText = "";

            string ip;
            // A missing key leaves its variable null, and a null field joined with a space yields
            // only that space, which FormatWatermark later discards.
            waterMarkMap.TryGetValue("IP", out ip);

            string hostName;
            waterMarkMap.TryGetValue("Host", out hostName);

            string mac;
            waterMarkMap.TryGetValue("MAC", out mac);

            string userName;
            waterMarkMap.TryGetValue("UserName", out userName);

            string timeStamp;
            waterMarkMap.TryGetValue("TS", out timeStamp);

            string customString;
            waterMarkMap.TryGetValue("CustomWMString", out customString);


            if (fileType == FileTypeEnum.Excel || fileType == FileTypeEnum.Powerpoint || fileType == FileTypeEnum.Word || fileType == FileTypeEnum.PDF)
            {
                stripWaterMarkText = IsFlagOn(IDocumentWatermark.WATERMARK_FLAG_TIME_STAMP) ? (timeStamp + " ") : "";
                stripWaterMarkText += (IsFlagOn(IDocumentWatermark.WATERMARK_FLAG_IP_ADDRESS) ? (ip + " ") : "");
                stripWaterMarkText += (IsFlagOn(IDocumentWatermark.WATERMARK_FLAG_MAC_ADDRESS) ? (mac + " ") : "");
                if (IsFlagOn(IDocumentWatermark.WATERMARK_FLAG_USERNAME) || IsFlagOn(IDocumentWatermark.WATERMARK_FLAG_HOSTNAME))
                {
                    // Both names must be present in the map whenever either flag is on, because
                    // the helper reads their Length.
                    string hostName_UserName = GetUserNameAndHostNameStringAsPerConfig(userName!, hostName!);
                    if (hostName_UserName.Length > 0)
                    {
                        stripWaterMarkText += (hostName_UserName + " ");
                    }
                }

                // Custom text is added last, without a trailing space; a null or empty value is
                // skipped.
                if (customString?.Length > 0 && IsFlagOn(IDocumentWatermark.WATERMARK_FLAG_CUSTOM_TEXT))
                {
                    stripWaterMarkText += customString;
                }

                stripWaterMarkText = FormatWatermark(
                    stripWaterMarkText,
                    DocumentWatermark.GetWatermarkAttributes().GetWaterMarkBreakLineMaxSize());
            }
            else
            {
                return "";
            }

            return stripWaterMarkText;
        }

        /// <summary>
        /// Reverses the caller's list in place before reading it, so the list stays reversed after
        /// the call; entries are joined with newlines.
        /// </summary>
        public String GetWatermarkString(FileTypeEnum fileType, List<Dictionary<string, string>> waterMarkList)
        {
            string stripWaterMarkText = "";
            if (waterMarkList.Count == 0)
            {
                return stripWaterMarkText;
            }
            waterMarkList.Reverse();
            foreach (Dictionary<string, string> dictWaterMarkMap in waterMarkList)
            {
                string stripWMText = GetWaterMarkStringFromDictionary(dictWaterMarkMap, fileType);

                // An entry is skipped only when its text equals everything built so far, so
                // reversed entries A, A, B give A\nB.
                if (stripWMText != stripWaterMarkText)
                {
                    if (stripWaterMarkText.Length > 0)
                    {
                        stripWaterMarkText = (stripWaterMarkText + "\n");
                        stripWaterMarkText += stripWMText;
                    }
                    else
                    {
                        stripWaterMarkText += stripWMText;
                    }
                }
            }
            return stripWaterMarkText;
        }

        public String GetUserNameAndHostNameStringAsPerConfig(String userName, String hostName)
        {
            string userName_HostName = "";
            // An empty user or host name yields an empty string, even when only the other name is
            // meant to be shown.
            if (userName.Length == 0 || hostName.Length == 0)
            {
                return userName_HostName;
            }
            if (IsFlagOn(IDocumentWatermark.WATERMARK_FLAG_USERNAME) &&
                IsFlagOn(IDocumentWatermark.WATERMARK_FLAG_HOSTNAME))
            {
                /* strip watermark contains hostname and username */
                if ((userName.Length + hostName.Length) < DocumentWatermark.GetWatermarkAttributes().GetWaterMarkBreakLineMaxSize())
                {
                    // Host comes before user, separated by a space, when their combined length is
                    // under the break-line size.
                    userName_HostName = userName_HostName + hostName + " " + userName;
                }
                else
                {
                    string hName = "";
                    // With a break-line size of 20 and a truncate value of 8, host buildserver and
                    // user administrator (24 together) give buildser... here. Since 12 + 13
                    // exceeds 20, the user is cut too, yielding buildser...  administ... with two
                    // spaces that FormatWatermark later collapses.
                    hName = Truncate(hostName, DocumentWatermark.GetWatermarkAttributes().GetWaterMarkFieldTruncateValue());
                    if ((hName.Length + userName.Length) > DocumentWatermark.GetWatermarkAttributes().GetWaterMarkBreakLineMaxSize())
                    {
                        userName_HostName = userName_HostName + hName + " ";
                        userName_HostName += Truncate(
                            userName,
                            DocumentWatermark.GetWatermarkAttributes().GetWaterMarkFieldTruncateValue());
                    }
                    else
                    {
                        userName_HostName = userName_HostName + hName + " ";
                        userName_HostName += userName;
                    }
                }
            }
            else
            {

                // Shows the user name if its flag is set and otherwise the host name, cut to the
                // truncate value with the ... marker.
                string shownName = IsFlagOn(IDocumentWatermark.WATERMARK_FLAG_USERNAME) ? userName : hostName;
                /* either username or hostname is set */
                if (shownName.Length > DocumentWatermark.GetWatermarkAttributes().GetWaterMarkFieldTruncateValue())
                {
                    shownName = Truncate(shownName, DocumentWatermark.GetWatermarkAttributes().GetWaterMarkFieldTruncateValue());
                }
                userName_HostName += shownName;

            }
            return userName_HostName;

        }

        /// <summary>
        /// Same layout as GetWaterMarkStringFromDictionary, but built from the values captured by
        /// the constructor and the configured custom text.
        /// </summary>
        public String GetWatermarkString(FileTypeEnum fileType)
        {
            string stripWaterMarkText = "";
            if (fileType == FileTypeEnum.Excel || fileType == FileTypeEnum.Powerpoint || fileType == FileTypeEnum.Word || fileType == FileTypeEnum.PDF)
            {
                stripWaterMarkText = IsFlagOn(IDocumentWatermark.WATERMARK_FLAG_TIME_STAMP) ? (ts + " ") : "";
                stripWaterMarkText += (IsFlagOn(IDocumentWatermark.WATERMARK_FLAG_IP_ADDRESS) ? (ip + " ") : "");
                stripWaterMarkText += (IsFlagOn(IDocumentWatermark.WATERMARK_FLAG_MAC_ADDRESS) ? (mac + " ") : "");
                if (IsFlagOn(IDocumentWatermark.WATERMARK_FLAG_USERNAME) || IsFlagOn(IDocumentWatermark.WATERMARK_FLAG_HOSTNAME))
                {
                    string hostName_UserName = GetUserNameAndHostNameStringAsPerConfig(user!, host!);
                    if (hostName_UserName.Length > 0)
                    {
                        stripWaterMarkText += (hostName_UserName + " ");
                    }
                }

                // Custom text comes from the current settings rather than from this instance, so
                // it can differ between calls.
                if (DocumentWatermark.GetWatermarkAttributes().GetCustomWatermarkText().Length > 0 && IsFlagOn(IDocumentWatermark.WATERMARK_FLAG_CUSTOM_TEXT))
                {
                    stripWaterMarkText += DocumentWatermark.GetWatermarkAttributes().GetCustomWatermarkText();
                }

                stripWaterMarkText = FormatWatermark(
                    stripWaterMarkText,
                    DocumentWatermark.GetWatermarkAttributes().GetWaterMarkBreakLineMaxSize());
            }
            else
            {
                return "";
            }

            return stripWaterMarkText;
        }
        #endregion

    }
}
