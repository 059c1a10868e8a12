/*
 * Edits an analysis template stored as a zip archive that holds a protocol file followed by a
 * plate setup file. Assigning FilePath unpacks the first two entries into temporary files and
 * records their entry names. Choosing a file through either select command points the matching
 * path at the user's file and sets the NeedSaveFile flag. Whenever a path setter runs and both
 * paths are known, the archive at FilePath is rewritten from the two files, protocol first, so the
 * order the reader expects is kept. CanSave reports whether a name and both files are present.
 */
using System;
using System.IO;
using Microsoft.Win32;
using CommonLib;

namespace Cfx96.AnalisysTemplate
{
	/// <summary>
	/// The view model bound to viewPriviNorCfx96AnalisysTemplate; the protocol and plate setup
	/// paths point at plain files, while _filePath points at the archive built from them.
	/// </summary>
	public class vmPriviNorCfx96AnalisysTemplate : Utilities.MVVM.MultiViewWorkspace<viewPriviNorCfx96AnalisysTemplate>, DeviceDriverLib.IAnalisysTemplateEdit
	{
        private string _name;
        private string _filePath;

        /// <summary>
        /// _protocolFileName is the name of the protocol entry inside the archive, while
        /// _protocolFilePath is where that content lives on disk.
        /// </summary>
        private string _protocolFileName;
        private string _protocolFilePath;
        /// <summary>
        /// Set to true by either select command and never cleared in this class; while it is true,
        /// both FileName getters return full paths.
        /// </summary>
        private bool _needSaveFile = false;
        public bool NeedSaveFile
        {
            get { return _needSaveFile; }
        }

        private string _plateSetupFileName;
        private string _plateSetupFilePath;

        /// <summary>
        /// Requires a non-empty name and both file paths; the archive path itself is not checked.
        /// </summary>
        public bool CanSave()
        {
            return !string.IsNullOrEmpty(_name) &&
                   !string.IsNullOrEmpty(_protocolFilePath) &&
                   !string.IsNullOrEmpty(_plateSetupFilePath);
        }
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged<vmPriviNorCfx96AnalisysTemplate>(o => o.Name);
            }
        }
        public string FilePath
        {
            get { return _filePath; }
            set
            {
                _filePath = value;
                // A null or empty path skips loading and leaves the protocol and plate setup
                // fields as they were.
                if (!string.IsNullOrEmpty(_filePath))
                {
                    // A failure to read the archive is logged and leaves no protocol or plate
                    // setup, and the setter still raises its change notice.
                    try
                    {
                        using (FileStream fs = File.Open(_filePath, FileMode.Open, FileAccess.Read))
                        {
                            using (ICSharpCode.SharpZipLib.Zip.ZipInputStream stream = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(fs))
                            {
                                // Each entry is copied in 1024-byte chunks: Read returns data only
                                // for the current entry and 0 at its end, so a 2500-byte entry is
                                // written as 1024, 1024 and 452 bytes.
                                byte[] data = new byte[1024];
                                int count;

                                ICSharpCode.SharpZipLib.Zip.ZipEntry entry;

                                entry = stream.GetNextEntry();
                                // An archive with no entries leaves the previous fields untouched;
                                // with only one entry the plate setup step throws and the catch
                                // below clears all four fields.
                                if (entry != null)
                                {
                                    // GetTempFileName already creates an empty file, which is why
                                    // FileMode.Open succeeds here.
                                    string protocolFilePath = Path.GetTempFileName();
                                    using (FileStream fsFile = File.Open(protocolFilePath, FileMode.Open, FileAccess.Write))
                                    {
                                        while ((count = stream.Read(data, 0, data.Length)) > 0)
                                        {
                                            fsFile.Write(data, 0, count);
                                        }
                                    }
                                    ICSharpCode.SharpZipLib.Zip.ZipEntry plateSetupEntry = stream.GetNextEntry();
                                    string plateSetupFilePath = Path.GetTempFileName();
                                    using (FileStream fsFile = File.Open(plateSetupFilePath, FileMode.Open, FileAccess.Write))
                                    {
                                        while ((count = stream.Read(data, 0, data.Length)) > 0)
                                        {
                                            fsFile.Write(data, 0, count);
                                        }
                                    }
                                    // Entry names are kept so that a later rebuild writes the
                                    // entries under the same names.
                                    _protocolFilePath = protocolFilePath;
                                    _protocolFileName = entry.Name;

                                    _plateSetupFilePath = plateSetupFilePath;
                                    _plateSetupFileName = plateSetupEntry.Name;
                                }
                            }


                        }
                    }
                    catch (Exception e)
                    {
                        _protocolFilePath = _protocolFileName = _plateSetupFilePath = _plateSetupFileName = null;
                        new CommonLib.UnknownException(e);
                    }
                }
                OnPropertyChanged<vmPriviNorCfx96AnalisysTemplate>(o => o.FilePath);
            }
        }
        public string ProtocolFileName
        {
            get
            {
                // Once either select command has run, this returns the full path, which after an
                // archive load is the temporary extracted file.
                if (_needSaveFile) return ProtocolFilePath;
                return _protocolFileName;
            }
        }
        public string ProtocolFilePath
        {
            get
            {
                return _protocolFilePath;
            }
            set
            {
                // The entry name is derived before the rebuild because PrepareAnalisysTemplateFile
                // writes the entry under _protocolFileName; for C:\data\run1.prcl the entry is
                // named run1.prcl.
                _protocolFilePath = value;
                _protocolFileName = Path.GetFileName(_protocolFilePath);
                PrepareAnalisysTemplateFile();
                OnPropertyChanged<vmPriviNorCfx96AnalisysTemplate>(o => o.ProtocolFilePath);
                OnPropertyChanged<vmPriviNorCfx96AnalisysTemplate>(o => o.ProtocolFileName);
            }
        }
        public string PlateSetupFileName
        {
            get
            {
                if (_needSaveFile) return PlateSetupFilePath;
                return _plateSetupFileName;
            }
        }
        public string PlateSetupFilePath
        {
            get
            {
                return _plateSetupFilePath;
            }
            set
            {
                // Same sequence as ProtocolFilePath: the name is set first, then the archive is
                // rebuilt, then both change notices are raised.
                _plateSetupFilePath = value;
                _plateSetupFileName = Path.GetFileName(_plateSetupFilePath);
                PrepareAnalisysTemplateFile();
                OnPropertyChanged<vmPriviNorCfx96AnalisysTemplate>(o => o.PlateSetupFilePath);
                OnPropertyChanged<vmPriviNorCfx96AnalisysTemplate>(o => o.PlateSetupFileName);
            }
        }
        /// <summary>
        /// Builds the two-entry archive at _filePath from the current protocol and plate setup
        /// files; it does nothing until both paths are set, and any I/O exception passes to the
        /// caller.
        /// </summary>
        private void PrepareAnalisysTemplateFile()
        {
            if (!string.IsNullOrEmpty(_plateSetupFilePath) && !string.IsNullOrEmpty(_protocolFilePath))
            {
                // With no archive path yet, a temporary file becomes the target; it is assigned to
                // the field directly, so no FilePath change notice is raised and the setter's
                // unpacking does not run.
                if (string.IsNullOrEmpty(_filePath))
                {
                    _filePath = Path.GetTempFileName();
                }
                // The existing archive is deleted and rebuilt from scratch rather than updated in
                // place.
                if (File.Exists(_filePath)) File.Delete(_filePath);
                using (FileStream fs = File.Open(_filePath, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    using (var stream = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(fs))
                    {

                        byte[] data = new byte[1024];
                        int count;

                        ICSharpCode.SharpZipLib.Zip.ZipEntry entry;


                        // The protocol entry goes first and the plate setup entry second, matching
                        // the order in which the FilePath setter reads them back.
                        entry = new ICSharpCode.SharpZipLib.Zip.ZipEntry(_protocolFileName);
                        stream.PutNextEntry(entry);

                        using (FileStream fsFile = File.Open(_protocolFilePath, FileMode.Open, FileAccess.Read))
                        {
                            while ((count = fsFile.Read(data, 0, data.Length)) > 0)
                            {
                                stream.Write(data, 0, count);
                            }
                        }
                        stream.CloseEntry();

                        entry = new ICSharpCode.SharpZipLib.Zip.ZipEntry(_plateSetupFileName);
                        stream.PutNextEntry(entry);

                        using (FileStream fsFile = File.Open(_plateSetupFilePath, FileMode.Open, FileAccess.Read))
                        {
                            while ((count = fsFile.Read(data, 0, data.Length)) > 0)
                            {
                                stream.Write(data, 0, count);
                            }
                        }
                        stream.CloseEntry();

                    }
                }
            }
        }
		public Utilities.MVVM.ObjectRelayCommand GenerateNameCommand
		{
            // A new command object is created on every read of this property.
            get { return new Utilities.MVVM.ObjectRelayCommand(OnGenerateNameExecute, OnGenerateNameCanExecute); }
		}
		protected void OnGenerateNameExecute(object obj)
		{
            try
            {
                // GetFileNameWithoutExtension strips the folder and extension, so run1.prcl yields
                // run1; after an archive load the path is the extracted temporary file, so the
                // name comes from that file.
                Name = Path.GetFileNameWithoutExtension(ProtocolFilePath);
            }
            catch (Exception e)
            {
                new CommonLib.UnknownException(e);
            }
		}
		protected bool OnGenerateNameCanExecute(object obj)
		{
            return !string.IsNullOrEmpty(ProtocolFilePath);
		}
		public Utilities.MVVM.ObjectRelayCommand SelectProtocolFileCommand
		{
			get { return new Utilities.MVVM.ObjectRelayCommand(OnSelectProtocolFileExecute); }
		}
		protected void OnSelectProtocolFileExecute(object obj)
		{
            try
            {
                var dialog = new OpenFileDialog();
                // Only .prcl files are offered; a cancelled dialog returns false or null and
                // changes nothing.
                dialog.Filter = "Файлы PriviNor Protocol|*.prcl";
                var dialogResult = dialog.ShowDialog();
                if (dialogResult.HasValue && dialogResult.Value)
                {
                    // The flag is set before the path so that the ProtocolFileName change notice
                    // raised by the setter already reads the full path. If the rebuild then
                    // throws, the catch below runs after the path field has already changed.
                    _needSaveFile = true;
                    ProtocolFilePath = dialog.FileName;
                }
            }
            catch (Exception e)
            {
                new CommonLib.UnknownException(e);
            }
		}
		public Utilities.MVVM.ObjectRelayCommand SelectPlateSetupFileCommand
		{
            get { return new Utilities.MVVM.ObjectRelayCommand(OnSelectPlateSetupFileExecute); }
		}
		protected void OnSelectPlateSetupFileExecute(object obj)
		{
			try
            {
				var dialog = new OpenFileDialog();
                // Mirrors the protocol selection, restricted to .pltd files.
                dialog.Filter = "Файлы PriviNor Plate Setup|*.pltd";
				var dialogResult = dialog.ShowDialog();
				if (dialogResult.HasValue && dialogResult.Value)
				{
					_needSaveFile = true;
					PlateSetupFilePath = dialog.FileName;
				}
			}
            catch (Exception e)
            {
                new CommonLib.UnknownException(e);
            }
		}
    }
}
