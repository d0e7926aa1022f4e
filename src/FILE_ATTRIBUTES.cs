/*
 * Mirrors the Windows file attribute flags that CreateFile takes; the battery device is opened
 * with Normal.
 */
namespace Torritix.GalveVex.Plugins
{
    /// <summary>
    /// File attributes and flags for CreateFile.
    /// </summary>
    /// <see href="https://learn.microsoft.com/en-us/windows/win32/fileio/file-attribute-constants"/>
    [Flags]
    public enum FILE_ATTRIBUTES : uint
    {
        Normal = 0x80
    }
}
