// Stand-in for the file helpers of the CFX Manager assemblies (PriviNor.Common): FileUtilities,
// ApplicationPath, DirectoryUtils, SafeFileAccess, StringUtility, and the zip engine (XceedZip over
// SharpZipLib). The install folder is the application base; the stand-in keeps its instrument,
// temporary and shared folders inside it.
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32.SafeHandles;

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

        public static void DeleteFile(string path)
        {
            File.Delete(path);
        }

        // The stand-in has no fluorophor or IST configuration files to copy.
        public static void CopyFluorConfigFile()
        {
        }

        public static void CopyIstConfigFile()
        {
        }
    }

    public static class DirectoryUtils
    {
        public static void DeleteDirectory(DirectoryInfo directory)
        {
            directory.Delete(true);
        }
    }

    public static class StringUtility
    {
        public static string FormatString(string format, params object[] args)
        {
            return string.Format(format, args);
        }
    }

    public static class ApplicationPath
    {
        public static string DirectoryPath
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        /// <summary>
        /// The instrument server's folder: its shutdown marker and a run folder per instrument.
        /// </summary>
        public static string InstrumentDirectory
        {
            get { return Path.Combine(DirectoryPath, "Instruments"); }
        }

        public static string TempDirectory
        {
            get { return Directory.CreateDirectory(Path.Combine(DirectoryPath, "Temp")).FullName; }
        }

        public static string SimulatedConnectedInstrumentsFolderPath()
        {
            return Path.Combine(InstrumentDirectory, "Simulated");
        }

        public static string FlagshipConnectedInstrumentsFilename()
        {
            return "connected_instruments.flagship";
        }

        public static string MiniOpticonConnectedInstrumentsFilename()
        {
            return "connected_instruments.miniopticon";
        }

        public static string AllUsersSharedDocumentsPath()
        {
            return Path.Combine(DirectoryPath, "Shared");
        }
    }

    /// <summary>
    /// Opens a file with the given sharing and hands out its handle; disposing closes the file.
    /// </summary>
    public class SafeFileAccess : IDisposable
    {
        private readonly FileStream m_Stream;

        public SafeFileAccess(string path, FileMode mode, FileAccess access, FileShare share, out SafeFileHandle handle)
        {
            m_Stream = new FileStream(path, mode, access, share);
            handle = m_Stream.SafeFileHandle;
        }

        public void Dispose()
        {
            m_Stream.Dispose();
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
