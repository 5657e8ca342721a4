using System;
using System.IO;

namespace IXBEREX.ProjectManager
{
    /// <summary>
    /// Unpacks a chip pack (.esc, a zip file) for the import command.
    /// </summary>
    public static class ZipArchive
    {
        /// <summary>
        /// Extracts every entry of the zip file into the folder (made when missing); false when the
        /// file is not a readable zip.
        /// </summary>
        public static bool UnZip2(string zipFile, string folder)
        {
            try
            {
                Directory.CreateDirectory(folder);
                System.IO.Compression.ZipFile.ExtractToDirectory(zipFile, folder);
                return true;
            }
            catch (InvalidDataException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
