/*
 * Single-bit flags that can be combined, matching IDocumentWatermark's display-text constants bit
 * for bit.
 */
namespace RalvaTro
{
    internal enum WaterMarkFlags
    {
        UserName = 0x01,
        IP = 0x02,
        MacAddress = 0x04,
        TimeStamp = 0x08,
        HostName = 0x10,
        CustomWMText = 0x20,
    }
}
