using System.IO;

namespace Ixtarex.Util
{
    /// <summary>
    /// Reads the game's asset files.
    /// </summary>
    public static class AssetStream
    {
        public static byte[] ReadAllBytes(string path)
        {
            return File.ReadAllBytes(path);
        }
    }
}
