// Stand-in for Ookii.Dialogs.Wpf, which no registry here serves: only the members the Package Manager calls, done by Windows Forms' FolderBrowserDialog.
using System.Windows;
using System.Windows.Interop;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public string SelectedPath { get; set; } = "";

        public bool? ShowDialog(Window owner)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = SelectedPath })
            {
                var handle = new System.Windows.Forms.NativeWindow();
                handle.AssignHandle(new WindowInteropHelper(owner).Handle);
                bool ok = dialog.ShowDialog(handle) == System.Windows.Forms.DialogResult.OK;
                handle.ReleaseHandle();
                if (ok) SelectedPath = dialog.SelectedPath;
                return ok;
            }
        }
    }
}
