// Stand-in for the Ookii.Dialogs.Wpf package (not served here): VistaFolderBrowserDialog with the
// members DownloadsFolderDialog uses, handing on to WPF's own Microsoft.Win32.OpenFolderDialog.
using System;
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public string Description { get; set; } = "";
        public bool UseDescriptionForTitle { get; set; }
        public Environment.SpecialFolder RootFolder { get; set; } = Environment.SpecialFolder.Desktop;
        public string SelectedPath { get; set; } = "";

        public bool? ShowDialog()
        {
            var dialog = new OpenFolderDialog
            {
                Title = UseDescriptionForTitle ? Description : "",
                InitialDirectory = SelectedPath,
                DefaultDirectory = Environment.GetFolderPath(RootFolder),
            };

            var result = dialog.ShowDialog();
            if (result == true)
                SelectedPath = dialog.FolderName;
            return result;
        }
    }
}
