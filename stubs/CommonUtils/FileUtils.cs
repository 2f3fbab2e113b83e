// Stand-in for the CommonUtils library: file helpers.
using System.IO;

namespace CommonUtils.Common
{
    public static class FileUtils
    {
        public static string ReadTxTContent(string path)
        {
            return File.ReadAllText(path);
        }
    }
}
