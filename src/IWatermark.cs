using System;

namespace RalvaTro
{
    /// <summary>
    /// Unlike IDocumentWatermark, adding a mark returns only a bool, so no specific failure code
    /// comes back from it. The check still returns an ErrorCodeEnum.
    /// </summary>
    public interface IWatermark
    {
        /// <summary>
        /// Method to marked Watermark on the document.
        /// </summary>
        /// <param name="filePath">File path</param> 
        /// <param name="file">Document type</param>
        bool AddWatermark(
            string filePath, FileTypeEnum file);

        /// <summary>
        /// Method to Set an Watermark Attribute.
        /// </summary>
        /// <param name="watermarkAttributes">Watermark Attribute.</param>
        void SetWaterMarkAttribute(
            WatermarkAttributes watermarkAttributes);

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
