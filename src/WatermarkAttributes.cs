/*
 * Holds the settings that shape a watermark. Some set the look and place of the drawn text: font,
 * colour, size and position. Others are flag masks and limits that decide which file types are
 * stamped, which fields are shown and compared, how many records are stored and shown, how long a
 * line may run, and the file size limit. The class is a plain bag of values with getters and
 * setters and no checks. Callers build or fetch one, change it, and pass it to
 * DocumentWatermark.SetWatermarkAttributes.
 */
using System;
using System.Drawing;

namespace RalvaTro
{
    [Serializable]
    public class WatermarkAttributes
    {
        public int width = 856; // WIDTH of A4 sheet = 8.27 inch --> 856 pixels.
        public int height = 1056; // HEIGHT of A4 sheet = 11.7 inch --> 1056 pixels.
        public int x;
        public int y = 300;
        /// <summary>
        /// Colour of the text as a Color, while strFontColor keeps it as a hex string; SetFont sets
        /// both from one hex code.
        /// </summary>
        public Color fontColor = Color.FromArgb(210, 210, 210);
        public Color bgColor = Color.Empty;
        public String strFontColor = "#C6C6C6";
        public int fontsize = 36;
        public String fontname = "Arial";
        public Position position = Position.CenterDiagonal;
        /// <summary>
        /// Most records kept in the stored history; a stamp past it drops the oldest, so with a
        /// count of 2, stamps A, B and C leave B and C.
        /// </summary>
        private int historyCount = 10;
        /// <summary>
        /// How many records are shown in the visible text; raising it to 3 keeps an earlier stamp
        /// in view after later ones.
        /// </summary>
        private int visibleCount  = 2;
        /// <summary>
        /// Masks built from IDocumentWatermark's WATERMARK_FLAG_ constants: the first picks the
        /// fields written into the visible text, the second the fields compared when judging
        /// whether a file was stamped on this machine, the third the file types allowed (0x07
        /// allows Excel but not PDF).
        /// </summary>
        private uint waterDisplayTextFlags = 0x0000001F;
        private uint watermarkCheckFlags = 0x00000016;
        private uint waterMarkFileTypes = 0x00000007;
        /// <summary>
        /// Together with the next value these decide when host and user names are shortened: with a
        /// line of 20 and a cut of 8, "ENGINEERING-LAPTOP" becomes "ENGINEER..." while "LAPTOP
        /// jdoe" stays whole.
        /// </summary>
        private int waterMarkBreakLineMaxSize = 47; //Max number of characters in a line of empty space when maximum custom length is taken  
        private int waterMarkFieldTruncateValue = 28; //Length readjustment for custom string if it exceeds the break line maximum size. 
        /// <summary>
        /// 1024 * 30 = 30720.
        /// </summary>
        private Int64 maxFileSize = 1024 * 30;
        private String m_strCustomWatermarkText = "";

        /// <summary>
        /// Sets again the defaults the field initialisers give, so a new instance starts from them;
        /// the masks, counts and line limits keep their initialiser values.
        /// </summary>
        public WatermarkAttributes()
        {
            fontname = "Arial";
            strFontColor = "#C6C6C6";
            fontColor = Color.FromArgb(210, 210, 210);
            fontsize = 36;
            bgColor = Color.Empty;
            width = 856;
            height = 1056;
            x = 0;
            y = 300;
            position = Position.CenterDiagonal;
            maxFileSize = 1024 * 30;
            m_strCustomWatermarkText = "";
        }

        /// <summary>
        /// fontname, fontsize and strFontColor are assigned before ColorTranslator.FromHtml parses
        /// the hex code, so if the parse throws on unreadable text those three stay changed while
        /// fontColor does not.
        /// </summary>
        public void SetFont(String fontName, String hexCode, int fontSize)
        {
            fontname = fontName;
            fontsize = fontSize;
            strFontColor = hexCode;
            fontColor = System.Drawing.ColorTranslator.FromHtml(hexCode);
        }

        public int GetHistoryCount()
        {
            return this.historyCount;
        }

        public int GetVisibilityCount()
        {
            return this.visibleCount;
        }

        /// <summary>
        /// Counts are stored as given, with no check against zero or negative values.
        /// </summary>
        public void SetVisibilityCount(int visCount)
        {
            this.visibleCount = visCount;
        }

        public void SetHistoryCount(int histCount)
        {
            this.historyCount = histCount;
        }

        public uint GetWaterMarkDisplayTextFlags() { 
            return this.waterDisplayTextFlags;
        }

        public uint GetwatermarkCheckFlags()
        {
            return this.watermarkCheckFlags;
        }

        /// <summary>
        /// Replaces the whole check mask; to add one bit, OR it into GetwatermarkCheckFlags()
        /// first, as the example does for the custom-text bit.
        /// </summary>
        public void SetWatermarkCheckFlags(uint flags)
        {
            this.watermarkCheckFlags = flags;
        }

        public void SetWaterMarkDisplayTextFlags(uint flags)
        {
            this.waterDisplayTextFlags = flags;
        }

        public void SetWaterMarkFileTypes(uint flags)
        {
            waterMarkFileTypes = flags;
        }

        public uint GetWaterMarkFileTypes()
        {
            return waterMarkFileTypes;
        }

        public void SetWaterMarkBreakLineMaxSize(int size)
        {
            waterMarkBreakLineMaxSize = size;
        }

        public int GetWaterMarkBreakLineMaxSize()
        {
            return waterMarkBreakLineMaxSize;
        }

        public void SetWaterMarkFieldTruncateValue(int value)
        {
            waterMarkFieldTruncateValue = value;
        }

        public int GetWaterMarkFieldTruncateValue()
        {
            return waterMarkFieldTruncateValue;
        }

        public void SetMaxFileSize(Int64 size)
        {
            maxFileSize = size;
        }

        public Int64 GetMaxFileSize()
        {
            return maxFileSize;
        }

        /// <summary>
        /// Setting the text leaves the display and check masks as they are; callers OR in
        /// WATERMARK_FLAG_CUSTOM_TEXT themselves.
        /// </summary>
        public void SetCustomWatermarkText(String strText)
        {
            this.m_strCustomWatermarkText = strText;
        }

        public String GetCustomWatermarkText()
        {
            return this.m_strCustomWatermarkText;
        }
    }
}
