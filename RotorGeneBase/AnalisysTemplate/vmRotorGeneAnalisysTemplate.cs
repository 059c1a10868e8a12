using System;
using System.IO;
using Microsoft.Win32;

namespace RotorGeneBase.AnalisysTemplate
{
    /// <summary>
    /// View model of an analysis template: a Rotor-Gene template file (.ret) that StartRun fills
    /// with the run's tubes.
    /// </summary>
    public class vmRotorGeneAnalisysTemplate : Utilities.MVVM.MultiViewWorkspace<viewRotorGeneAnalisysTemplate>, DeviceDriverLib.IAnalisysTemplateEdit
    {
        private string _name;
        private string _filePath;
        private string _templateFileName;

        /// <summary>
        /// A template can be saved only when it has a name and a file.
        /// </summary>
        public bool CanSave()
        {
            return !string.IsNullOrEmpty(_name) && !string.IsNullOrEmpty(_filePath);
        }
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged<vmRotorGeneAnalisysTemplate>(o => o.Name);
            }
        }
        /// <summary>
        /// The template file itself.
        /// </summary>
        public string FilePath
        {
            get { return _filePath; }
            set
            {
                _filePath = value;
                _templateFileName = Path.GetFileName(_filePath);
                OnPropertyChanged<vmRotorGeneAnalisysTemplate>(o => o.FilePath);
                OnPropertyChanged<vmRotorGeneAnalisysTemplate>(o => o.TemplateFileName);
            }
        }
        /// <summary>
        /// For a file picked in a dialog, the full source path is shown.
        /// </summary>
        public string TemplateFileName
        {
            get { return _templateFileName; }
        }
        public Utilities.MVVM.ObjectRelayCommand SelectTemplateFileCommand
        {
            get { return new Utilities.MVVM.ObjectRelayCommand(OnSelectTemplateFileExecute); }
        }
        /// <summary>
        /// The picked template is copied over the template file, or into a new temp file when
        /// there is none yet.
        /// </summary>
        protected void OnSelectTemplateFileExecute(object parameter)
        {
            try
            {
                var dialog = new OpenFileDialog();
                dialog.Filter = "Файлы шаблонов Rotor-Gene|*.ret";
                var dialogResult = dialog.ShowDialog();
                if (dialogResult.HasValue && dialogResult.Value)
                {
                    if (string.IsNullOrEmpty(_filePath))
                    {
                        _filePath = Path.GetTempFileName();
                    }
                    File.Copy(dialog.FileName, _filePath, true);
                    _templateFileName = dialog.FileName;
                    OnPropertyChanged<vmRotorGeneAnalisysTemplate>(o => o.FilePath);
                    OnPropertyChanged<vmRotorGeneAnalisysTemplate>(o => o.TemplateFileName);
                }
            }
            catch (Exception e)
            {
                new CommonLib.UnknownException(e);
            }
        }
    }
}
