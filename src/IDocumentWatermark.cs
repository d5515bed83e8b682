namespace RalvaTro
{
    /// <summary>
    /// Both methods report their outcome as an ErrorCodeEnum value, where ERROR_QHWM_SUCCESS is
    /// zero and failure codes start at 101.
    /// </summary>
    public interface IDocumentWatermark
    {
        /// <summary>
        /// Display-text flags, the same bits as WaterMarkFlags.
        /// </summary>
        public const int WATERMARK_FLAG_USERNAME = 0x01;
        public const int WATERMARK_FLAG_IP_ADDRESS = 0x02;
        public const int WATERMARK_FLAG_MAC_ADDRESS = 0x04;
        public const int WATERMARK_FLAG_TIME_STAMP = 0x08;
        public const int WATERMARK_FLAG_HOSTNAME = 0x10;
        public const int WATERMARK_FLAG_CUSTOM_TEXT = 0x20;

        /// <summary>
        /// File-type flags, one bit each in FileTypeEnum order.
        /// </summary>
        public const uint WATERMARK_FLAG_WORD = 0x01;
        public const uint WATERMARK_FLAG_EXCEL = 0x02;
        public const uint WATERMARK_FLAG_PPT = 0x04;
        public const uint WATERMARK_FLAG_PDF = 0x08;

        /// <summary>
        /// Method to marked Watermark on the document.
        /// </summary>
        /// <param name="filePath">File path</param>
        /// <param name="fileType">Document type</param>
        /// <returns>Error Code</returns>
        ErrorCodeEnum WatermarkDocument(
            string filePath, FileTypeEnum fileType);


        /// <summary>
        /// Method to check the given document is watermarked.
        /// </summary>
        /// <param name="filePath">File path</param>
        /// <param name="fileType">Document type</param>
        /// <returns>Error Code</returns>
        ErrorCodeEnum IsWatermarkedDocument(
            string filePath, FileTypeEnum fileType);

    }
}
