namespace RalvaTro
{
    /// <summary>
    /// Both methods report their outcome as an ErrorCodeEnum value, where ERROR_QHWM_SUCCESS is
    /// zero and failure codes start at 101.
    /// </summary>
    public interface IDocumentWatermark
    {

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
