/*
 * Routes watermark requests for Word, Excel, PowerPoint and PDF files to a lazily created handler
 * for each type, and turns handler results and exceptions into ErrorCodeEnum values. One lock,
 * padlock, guards both the one-time creation of the four handlers and the shared
 * WatermarkAttributes object. GetInstance creates the handlers on first use, picks the one for the
 * requested type and gives it a fresh copy of the current settings before each call, so settings
 * stored with SetWatermarkAttributes reach the next check or watermark operation. When isolated
 * storage can't be opened in the current application domain, the handlers are created in a second
 * domain that has MyComputer zone evidence, and they are used through the proxies returned from
 * it.
 */
using System;
using System.IO.IsolatedStorage;
using System.Security;
using System.Security.Policy;
using DocumentFormat.OpenXml.Packaging;


namespace RalvaTro
{
    public sealed class DocumentWatermark : IDocumentWatermark
    {
        /// <summary>
        /// Handlers for each file type. VerifySecurityEvidenceForIsolatedStorage fills all four
        /// together, and nothing shown here clears them again; each may be a proxy into another
        /// application domain.
        /// </summary>
        private static IWatermark? wordInstance = null;
        private static IWatermark? excelInstance = null;
        private static IWatermark? pptInstance = null;
        /// <summary>
        /// Volatile because GetInstance reads this field outside the lock, so that read must see it
        /// only after the earlier writes to the other three handlers.
        /// </summary>
        private static volatile IWatermark? pdfInstance = null;
        /// <summary>
        /// Guards handler creation and every read or write of sharedAttributes, so that a reader
        /// never sees a half-copied configuration.
        /// </summary>
        private static readonly Object padlock = new Object();
        /// <summary>
        /// Process-wide settings, created with defaults on first access by either accessor; callers
        /// receive copies, never this object.
        /// </summary>
        private static WatermarkAttributes? sharedAttributes = null;

        /// <summary>
        /// pdfInstance serves as the marker for all four instances, because
        /// VerifySecurityEvidenceForIsolatedStorage sets it last. The double check keeps that
        /// setup to a single run under the lock.
        /// </summary>
        private static IWatermark? GetInstance(FileTypeEnum fileType)
        {
            IWatermark? instance = null;
            if (pdfInstance is null)
            {
                lock (padlock)
                {
                    if (pdfInstance is null)
                    {
                        VerifySecurityEvidenceForIsolatedStorage();
                    }
                }
            }
            // A type outside the four cases leaves instance null. Callers that dereference it get
            // a NullReferenceException, which their general catch turns into ERROR_QHWM_INTERNAL.
            switch (fileType)
            {
                case FileTypeEnum.Word:
                    instance = wordInstance;
                    break;
                case FileTypeEnum.Excel:
                    instance = excelInstance;
                    break;
                case FileTypeEnum.Powerpoint:
                    instance = pptInstance;
                    break;
                case FileTypeEnum.PDF:
                    instance = pdfInstance;
                    break;
                default:
                    break;
            }
            // Each call pushes a new copy of the shared settings into the handler, so the handler
            // works with the configuration as it stands now.
            instance?.SetWaterMarkAttribute(
                DocumentWatermark.GetWatermarkAttributes());
            return instance;

        }
        #region API

        /* Whether file type is enabled for watermark. */
        public bool IsFileTypeAllowed(uint fileTypeFlags, FileTypeEnum fileType)
        {
            uint flag = 0;
            switch (fileType)
            {
                case FileTypeEnum.Word:
                    flag = IDocumentWatermark.WATERMARK_FLAG_WORD;
                    break;
                case FileTypeEnum.Powerpoint:
                    flag = IDocumentWatermark.WATERMARK_FLAG_PPT;
                    break;
                case FileTypeEnum.Excel:
                    flag = IDocumentWatermark.WATERMARK_FLAG_EXCEL;
                    break;
                case FileTypeEnum.PDF:
                    flag = IDocumentWatermark.WATERMARK_FLAG_PDF;
                    break;
                default:
                    // Unknown file types are never allowed, whatever fileTypeFlags holds.
                    return false;
            }

            // Every bit of the type's flag must be set: with fileTypeFlags 0x5, a flag of 0x4
            // gives 0x5 & 0x4 = 0x4 and true, while a flag of 0x2 gives 0 and false.
            if ((fileTypeFlags & flag) == flag)
            {
                return true;
            }
            return false;

        }
        /* C# watermark Document */
        public ErrorCodeEnum IsWatermarkedDocument(String filePath, FileTypeEnum fileType)
        {

            // Stays NOT_WATERMARKED unless the handler reports otherwise or a catch below replaces
            // it.
            ErrorCodeEnum errorCode = ErrorCodeEnum.ERROR_QHWM_NOT_WATERMARKED;
            try
            {
                if (filePath is null)
                {
                    return ErrorCodeEnum.ERROR_QHWM_FILE_PATH_NULL;
                }
                if (filePath.EndsWith(".tmp"))
                {
                    // Names ending in .tmp are rejected without opening the file, whereas
                    // WatermarkDocument reports success for them.
                    return ErrorCodeEnum.ERROR_QHWM_FILE_TYPE_NOT_ALLOWED;
                }
                errorCode = GetInstance(fileType).IsWatermarkedDocument(filePath, fileType);
                // Forces a full garbage collection after the handler returns; every catch below
                // except the ArgumentNullException one does the same.
                GC.Collect();
            }
            catch (ArgumentNullException)
            {
                // OpenXml package failures map to a corrupted file, an HResult of 0x80070020 maps
                // to access denied, and any other exception becomes internal.
                errorCode = ErrorCodeEnum.ERROR_QHWM_FILE_PATH_NULL;
            }
            catch (OpenXmlPackageException)
            {
                errorCode = ErrorCodeEnum.ERROR_QHWM_FILE_CORRUPTED;
                GC.Collect();
            }
            catch (AccessViolationException)
            {
                errorCode = ErrorCodeEnum.ERROR_QHWM_EXCEPTION_UNKNOWN;
                GC.Collect();
            }
            catch (Exception exception)
            {
                /* error code 0x80070020 */
                if (exception.HResult == unchecked((int)0x80070020))
                {
                    // Only this exact HResult is treated as access denied; every exception not
                    // caught by an earlier clause otherwise becomes ERROR_QHWM_INTERNAL.
                    errorCode = ErrorCodeEnum.ERROR_QHWM_ACCESS_DENIED;
                }
                else
                {
                    errorCode = ErrorCodeEnum.ERROR_QHWM_INTERNAL;
                }
                GC.Collect();
            }
            return errorCode;

        }

        /// <summary>
        /// Adds a watermark to the file at filePath when the configured file types include
        /// fileType, returning SUCCESS or an error code; exceptions are converted to codes as in
        /// IsWatermarkedDocument.
        /// </summary>
        public ErrorCodeEnum WatermarkDocument(String filePath, FileTypeEnum fileType)
        {
            ErrorCodeEnum errorCode = ErrorCodeEnum.ERROR_QHWM_SUCCESS;
            try
            {
                // The type check runs before the null-path check, so a disallowed type returns
                // ERROR_QHWM_INTERNAL even when the path is null. An unknown type is stopped here
                // too, so GetInstance below always finds a handler.
                if (!IsFileTypeAllowed(GetWatermarkAttributes().GetWaterMarkFileTypes(), fileType))
                {
                    return ErrorCodeEnum.ERROR_QHWM_INTERNAL;
                }

                if (filePath is null)
                {
                    return ErrorCodeEnum.ERROR_QHWM_FILE_PATH_NULL;
                }
                if (filePath.EndsWith(".tmp"))
                {
                    // .tmp files are left untouched yet report SUCCESS, the initial value of
                    // errorCode.
                    return errorCode;
                }
                if (!GetInstance(fileType).AddWatermark(filePath, fileType))
                {
                    // A false result from the handler is reported as ERROR_QHWM_INTERNAL.
                    errorCode = ErrorCodeEnum.ERROR_QHWM_INTERNAL;
                }
                GC.Collect();
            }
            catch (ArgumentNullException)
            {
                errorCode = ErrorCodeEnum.ERROR_QHWM_FILE_PATH_NULL;
            }
            catch (OpenXmlPackageException)
            {
                errorCode = ErrorCodeEnum.ERROR_QHWM_FILE_CORRUPTED;
                GC.Collect();
            }
            catch (AccessViolationException)
            {
                errorCode = ErrorCodeEnum.ERROR_QHWM_EXCEPTION_UNKNOWN;
                GC.Collect();
            }
            catch (Exception exception)
            {
                /* error code 0x80070020 */
                if (exception.HResult == unchecked((int)0x80070020))
                {
                    errorCode = ErrorCodeEnum.ERROR_QHWM_ACCESS_DENIED;
                }
                else
                {
                    errorCode = ErrorCodeEnum.ERROR_QHWM_INTERNAL;
                }
                GC.Collect();
            }
            return errorCode;
        }
        /* C# set watermark configuration */
        public static void SetWatermarkAttributes(WatermarkAttributes wmAttributes)
        {
            // Copies each setting into the shared object under padlock rather than keeping
            // wmAttributes itself.
            lock (padlock)
            {
                if (sharedAttributes is null)
                {
                    // Creates a default object first when nothing has been configured yet, so the
                    // copies below always have a target.
                    sharedAttributes = new WatermarkAttributes();
                }

                sharedAttributes.bgColor = wmAttributes.bgColor;
                sharedAttributes.fontColor = wmAttributes.fontColor;
                sharedAttributes.strFontColor = wmAttributes.strFontColor;
                sharedAttributes.fontname = wmAttributes.fontname;
                sharedAttributes.fontsize = wmAttributes.fontsize;
                sharedAttributes.position = wmAttributes.position;
                sharedAttributes.height = wmAttributes.height;
                sharedAttributes.width = wmAttributes.width;
                sharedAttributes.x = wmAttributes.x;
                sharedAttributes.y = wmAttributes.y;
                sharedAttributes.SetVisibilityCount(
                        wmAttributes.GetVisibilityCount());
                sharedAttributes.SetHistoryCount(
                        wmAttributes.GetHistoryCount());

                sharedAttributes.SetWatermarkCheckFlags(wmAttributes.GetwatermarkCheckFlags());
                sharedAttributes.SetWaterMarkDisplayTextFlags(wmAttributes.GetWaterMarkDisplayTextFlags());
                sharedAttributes.SetWaterMarkFileTypes(wmAttributes.GetWaterMarkFileTypes());
                sharedAttributes.SetWaterMarkBreakLineMaxSize(wmAttributes.GetWaterMarkBreakLineMaxSize());
                sharedAttributes.SetWaterMarkFieldTruncateValue(wmAttributes.GetWaterMarkFieldTruncateValue());
                sharedAttributes.SetCustomWatermarkText(wmAttributes.GetCustomWatermarkText());
                sharedAttributes.SetMaxFileSize(wmAttributes.GetMaxFileSize());


            }
        }
        /* C# get watermark configuration */
        public static WatermarkAttributes GetWatermarkAttributes()
        {
            // The copy is filled under the same lock SetWatermarkAttributes holds, so it never
            // mixes old and new settings. Assigning fields on the returned object leaves the
            // shared one unchanged.
            WatermarkAttributes watermarkAttributes = new WatermarkAttributes();
            lock (padlock)
            {
                if (sharedAttributes is null)
                {
                    // Reading before any configuration yields default settings and also creates
                    // the shared object.
                    sharedAttributes = new WatermarkAttributes();
                }
                watermarkAttributes.SetWaterMarkFileTypes(sharedAttributes.GetWaterMarkFileTypes());
                watermarkAttributes.bgColor = sharedAttributes.bgColor;
                watermarkAttributes.fontColor = sharedAttributes.fontColor;
                watermarkAttributes.strFontColor = sharedAttributes.strFontColor;
                watermarkAttributes.fontname = sharedAttributes.fontname;
                watermarkAttributes.fontsize = sharedAttributes.fontsize;
                watermarkAttributes.position = sharedAttributes.position;
                watermarkAttributes.SetVisibilityCount(
                        sharedAttributes.GetVisibilityCount());
                watermarkAttributes.SetHistoryCount(
                        sharedAttributes.GetHistoryCount());
                watermarkAttributes.height = sharedAttributes.height;
                watermarkAttributes.width = sharedAttributes.width;
                watermarkAttributes.x = sharedAttributes.x;
                watermarkAttributes.y = sharedAttributes.y;
                watermarkAttributes.SetWatermarkCheckFlags(sharedAttributes.GetwatermarkCheckFlags());
                watermarkAttributes.SetWaterMarkDisplayTextFlags(sharedAttributes.GetWaterMarkDisplayTextFlags());
                watermarkAttributes.SetWaterMarkBreakLineMaxSize(sharedAttributes.GetWaterMarkBreakLineMaxSize());
                watermarkAttributes.SetWaterMarkFieldTruncateValue(sharedAttributes.GetWaterMarkFieldTruncateValue());
                watermarkAttributes.SetCustomWatermarkText(sharedAttributes.GetCustomWatermarkText());
                watermarkAttributes.SetMaxFileSize(sharedAttributes.GetMaxFileSize());
            }
            return watermarkAttributes;
        }
        /* C# watermark isolated storage fix */
        public static void VerifySecurityEvidenceForIsolatedStorage()
        {
            // Public and unlocked: calling it directly, outside GetInstance's lock, replaces all
            // four handlers. Storage counts as available unless opening it throws
            // IsolatedStorageException.
            bool bIsolatedStorageFound = true;
            try
            {
                // The store is opened and disposed at once; only whether GetUserStoreForDomain
                // throws matters.
                using (IsolatedStorageFile userStore = IsolatedStorageFile.GetUserStoreForDomain())
                {

                }
            }
            catch (IsolatedStorageException)
            {
                bIsolatedStorageFound = false;
            }

            if (bIsolatedStorageFound == false)
            {
                // Without a usable store, a new application domain is created whose host evidence
                // places it in the MyComputer zone. The four handlers are created inside it, and
                // the casts apply to the proxies that CreateInstanceAndUnwrap returns.
                Evidence newEvidence = new Evidence();
                newEvidence.AddHost(new Zone(SecurityZone.MyComputer));
                AppDomain newAppDomain =
                    AppDomain.CreateDomain(AppDomain.CurrentDomain.FriendlyName + "_Evidence", newEvidence);
                wordInstance = (IWatermark)newAppDomain.CreateInstanceAndUnwrap(
                    typeof(WordWatermark).Assembly.FullName,
                    typeof(WordWatermark).FullName
                    );
                excelInstance = (IWatermark)newAppDomain.CreateInstanceAndUnwrap(
                    typeof(ExcelWatermark).Assembly.FullName,
                    typeof(ExcelWatermark).FullName
                    );
                pptInstance = (IWatermark)newAppDomain.CreateInstanceAndUnwrap(
                    typeof(PPTWatermark).Assembly.FullName,
                    typeof(PPTWatermark).FullName
                    );
                // Keep this assignment last. Moving it earlier would let GetInstance skip setup
                // while other handlers are still null.
                pdfInstance = (IWatermark)newAppDomain.CreateInstanceAndUnwrap(
                    typeof(PdfWatermark).Assembly.FullName,
                    typeof(PdfWatermark).FullName
                    );
            }
            else
            {
                // Otherwise the handlers are constructed directly in the current domain.
                wordInstance = new WordWatermark();
                excelInstance = new ExcelWatermark();
                pptInstance = new PPTWatermark();
                pdfInstance = new PdfWatermark();
            }
        }
        #endregion


    }

}
