/*
 * Holds a file name together with its content as raw bytes.
 */
namespace LANLETRA.OpenAuth
{
    public class MemoryFileContent
    {
        public string FileName { get; set; }
        public byte[] Content { get; set; }
    }
}
