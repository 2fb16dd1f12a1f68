using System.Windows;

namespace EncryptedNotepad
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        // Opens the file given on the command line (file association): an ENA in the Package Manager, any other in the editor
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            string path = e.Args.Length > 0 ? e.Args[0] : "";
            if (path.EndsWith("ena")) new PackageManager(path).Show();
            else new MainWindow(path).Show();
        }
    }
}
