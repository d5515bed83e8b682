/*
 * Command-line demo that configures the shared watermark attributes once, then checks, stamps and
 * checks one file again, printing the three result codes. The attributes are fetched, changed and
 * written back through DocumentWatermark's static getter and setter before any DocumentWatermark
 * instance exists, so all three calls see the new settings. The first and last printed codes show
 * the file's state before and after the stamp.
 */
using System;

namespace RalvaTro.Example
{
    /// <summary>
    /// Usage: RalvaTro.Example.exe TYPE FILE [TEXT], TYPE one of Word, Excel, Powerpoint, PDF.
    /// Prints the check before the stamp, the stamp, and the check after it.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: RalvaTro.Example.exe Word|Excel|Powerpoint|PDF FILE [TEXT]");
                return 1;
            }
            // Enum.Parse ignores case here, so "pdf" and "PDF" both work; a word that names no
            // enum member throws instead of returning a code.
            FileTypeEnum fileType = (FileTypeEnum)Enum.Parse(typeof(FileTypeEnum), args[0], true);
            string filePath = args[1];

            WatermarkAttributes attributes = DocumentWatermark.GetWatermarkAttributes();
            attributes.SetWaterMarkFileTypes(IDocumentWatermark.WATERMARK_FLAG_WORD | IDocumentWatermark.WATERMARK_FLAG_EXCEL |
                                             IDocumentWatermark.WATERMARK_FLAG_PPT | IDocumentWatermark.WATERMARK_FLAG_PDF);
            // A third argument adds custom text and ORs the custom-text bit into both the display
            // mask and the check mask, so the text is shown and also counted when checking.
            if (args.Length > 2)
            {
                attributes.SetCustomWatermarkText(args[2]);
                attributes.SetWaterMarkDisplayTextFlags(attributes.GetWaterMarkDisplayTextFlags() | IDocumentWatermark.WATERMARK_FLAG_CUSTOM_TEXT);
                attributes.SetWatermarkCheckFlags(attributes.GetwatermarkCheckFlags() | IDocumentWatermark.WATERMARK_FLAG_CUSTOM_TEXT);
            }
            DocumentWatermark.SetWatermarkAttributes(attributes);

            IDocumentWatermark documentWatermark = new DocumentWatermark();
            Console.WriteLine(documentWatermark.IsWatermarkedDocument(filePath, fileType));
            Console.WriteLine(documentWatermark.WatermarkDocument(filePath, fileType));
            Console.WriteLine(documentWatermark.IsWatermarkedDocument(filePath, fileType));
            return 0;
        }
    }
}
