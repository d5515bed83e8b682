/*
 * Status codes returned by the operations in IDocumentWatermark, where zero means success and
 * every failure is 101 or above.
 */
namespace RalvaTro
{
    public enum ErrorCodeEnum
    {
        //Success
        ERROR_QHWM_SUCCESS = 0,

        ERROR_QHWM_INTERNAL = 101,
        /// <summary>
        /// Implicit values count on from 101, so this is 102 and the run ends at 108.
        /// </summary>
        ERROR_QHWM_INVALID_PARAMETER,
        ERROR_QHWM_MEMORY_ALLOCATION_FAIL,
        ERROR_QHWM_FILE_NOT_FOUND,
        ERROR_QHWM_FILE_CREATE_FAIL,
        ERROR_QHWM_FILE_NOT_OPEN,
        ERROR_QHWM_FILE_READING_FAIL,
        ERROR_QHWM_FILE_WRITING_FAIL,
        /// <summary>
        /// Explicit, leaving 109 unassigned.
        /// </summary>
        ERROR_QHWM_ACCESS_DENIED = 110,
        /// <summary>
        /// Explicit, skipping 111; the members after it take 113 through 119.
        /// </summary>
        ERROR_QHWM_EXCEPTION_UNKNOWN = 112,
        ERROR_QHWM_FILE_PATH_NULL,
        ERROR_QHWM_FILE_CORRUPTED,
        ERROR_QHWM_FILE_TYPE_NOT_ALLOWED,
        ERROR_QHWM_FILE_SIZE_NOT_ALLOWED,
        ERROR_QHWM_ALREADY_WATERMARKED_ON_SAME_MAC,
        ERROR_QHWM_NOT_WATERMARKED,
        ERROR_QHWM_ALREADY_WATERMARKED_ON_DIFF_MAC
    }
}
