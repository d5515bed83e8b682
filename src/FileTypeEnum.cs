using System;

namespace RalvaTro
{
    /// <summary>
    /// Enum defining different types of document.
    /// </summary>
    public enum FileTypeEnum
    {
        /// <summary>
        /// Values count from zero in declaration order, so reordering changes each member's number.
        /// </summary>
        Word,
        Excel,
        Powerpoint,
        PDF,
    }
}
