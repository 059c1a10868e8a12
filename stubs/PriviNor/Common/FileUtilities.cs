// Stand-in for the file helpers of the CFX Manager assemblies (PriviNor.Common): FileUtilities,
// ApplicationPath, and the zip engine (XceedZip over SharpZipLib).
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace PriviNor.Common
{
    public static class FileUtilities
    {
        /// <summary>
        /// The files at the top of the folder, each with its times read now, so that a later
        /// listing can be compared with this one.
        /// </summary>
        public static FileInfo[] GetFolderContents(string folder)
        {
            FileInfo[] files = new DirectoryInfo(folder).GetFiles();
            foreach (FileInfo file in files)
            {
                file.Refresh();
            }
            return files;
        }

        public static string GetLegalFilenameFromPotentiallyIllegalFilename(string fileName)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(c, '_');
            }
            return fileName;
        }

        public static void RemoveFileAttributesForWrite(string path)
        {
            File.SetAttributes(path, FileAttributes.Normal);
        }
    }

    public static class ApplicationPath
    {
        public static string TempDirectory
        {
            get { return Path.GetTempPath(); }
        }
    }

    public interface IZipEngine
    {
        bool ExtractAllFromZipFile(string zipPath, string destinationFolder);
    }

    public class XceedZip : IZipEngine
    {
        public bool ExtractAllFromZipFile(string zipPath, string destinationFolder)
        {
            try
            {
                Directory.CreateDirectory(destinationFolder);
                new FastZip().ExtractZip(zipPath, destinationFolder, null);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
