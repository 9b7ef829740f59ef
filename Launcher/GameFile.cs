/*
 * Holds a file's path, hash, size and url as plain settable properties.
 */
namespace Launcher
{
    public class GameFile
    {
        public string path { get; set; }
        public string hash { get; set; }
        public long size { get; set; }
        public string url { get; set; }
    }
}
