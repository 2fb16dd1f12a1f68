/*
 * A WPF window that keeps an encrypted archive (".ena") as a plain folder tree under a per-session
 * temp directory, lists and edits it, and converts between ZIP and ENA. Opening runs a background
 * worker that decrypts the archive to "<temp>\file.zip" and extracts it beside itself into
 * "<temp>\file\", which the list box then browses through currTempDir and currDir. Saving zips
 * "<temp>\file\" and encrypts the zip on another worker; each worker re-enables its button and
 * reports a message when it completes. Every temp directory is appended to a hidden
 * ".tempdata.enf" log next to the executable, and both the constructor and Window_Closing delete
 * whatever that log lists. Each encrypt or decrypt entry point first needs a password, either
 * typed or obtained through LoadDefaultPsw.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Xml;

namespace EncryptedNotepad
{
    public partial class PackageManager : Window
    {
        /// <summary>
        /// Folder of the running assembly, ending in a backslash; the constructor takes the folder
        /// of the CodeBase URI and strips its "file:\" prefix, and every config, log and
        /// helper-executable path is built by appending a file name to it.
        /// </summary>
        private string startupPath = "";
        /// <summary>
        /// Root temp directory of the open archive, created by GetTemporaryDirectory; the archive
        /// contents always live in its "\file\" subfolder, and an empty value means nothing is
        /// open.
        /// </summary>
        private string currTempDir = "";
        /// <summary>
        /// Directory currently shown in the list box, always ending with a backslash so entry names
        /// can be appended directly; it equals currTempDir + "\file\" when the root is shown.
        /// </summary>
        private string currDir = "";
        /// <summary>
        /// Folder of the last opened .ena, used only as the starting folder of the save dialog; a
        /// new archive clears it.
        /// </summary>
        private string openedEnaFromDir = "";

        public PackageManager(string _path)
        {
            InitializeComponent();

            // Get exe dir startup path
            startupPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).Replace("file:\\", "") + "\\";
            // The config must be read before OpenENA below, because OpenENA checks cbUseDefaultPsw
            // when no password was typed.
            LoadConfig();

            // Clear all temp files
            if(File.Exists(startupPath + ".tempdata.enf"))
            {
                // Left-over entries from a run that did not close cleanly are removed one by one;
                // the log ends with a line break, so the final entry is an empty string whose
                // File.GetAttributes call throws and is swallowed by the catch, as are paths that
                // no longer exist.
                foreach (var f in GetUsedTempFiles())
                {
                    try
                    {
                        if (IsPathFile(f)) { if (File.Exists(f)) File.Delete(f); }
                        else { if (Directory.Exists(f)) ClearDir(f); }
                    }
                    catch { }
                }
                // The log is deleted after the sweep so the entries registered from here on
                // describe only this session.
                try { File.Delete(startupPath + ".tempdata.enf"); } catch { }
            }

            // A path passed in (for example from the command line) opens straight away, but only
            // after the password dialog in mode 0 returns true; cancelling leaves the window
            // empty.
            if(!string.IsNullOrWhiteSpace(_path) && File.Exists(_path))
            {
                PasswordDialog pd = new PasswordDialog(_path, 0);
                if(pd.ShowDialog() == true)
                {
                    passwordBox.Password = pd.Answer;
                    OpenENA(_path);
                }
            }
        }

        /// <summary>
        /// Parse configuration.enf from XML
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                System.Xml.XmlDocument xD = new XmlDocument();
                xD.Load(startupPath + "configuration.enf");
                // Any failure here (missing file, missing node, text that is not "True"/"False")
                // leaves the checkbox at its XAML default because the exception is swallowed.
                cbUseDefaultPsw.IsChecked = Convert.ToBoolean(xD.SelectSingleNode("xml/encryption/useDefPsw").InnerText);
            }
            catch { }
        }

        /// <summary>
        /// Decrypt and extract an ENA file in a new temp dir and open the properties
        /// </summary>
        /// <param name="_path"></param>
        private void OpenENA(string _path)
        {
            // Clear old dir
            if (!string.IsNullOrWhiteSpace(currTempDir))
            {
                // Only the previous session's directory is removed here; its line in .tempdata.enf
                // stays and is swept at close, where Directory.Exists simply fails for it.
                if (Directory.Exists(currTempDir)) ClearDir(currTempDir);
                currTempDir = currDir = string.Empty;
            }

            // Load default password
            if (string.IsNullOrWhiteSpace(passwordBox.Password) && (bool)cbUseDefaultPsw.IsChecked)
            {
                // With an empty password and the default-password option on, the dialog must
                // succeed or the open is abandoned; with an empty password and the option off the
                // method returns silently without creating a temp directory.
                if (!LoadDefaultPsw())
                {
                    System.Windows.MessageBox.Show("Failed to load default password!\r\nPlease specify the password.", "Secrurity Warning", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
            }
            else if (string.IsNullOrWhiteSpace(passwordBox.Password) && !(bool)cbUseDefaultPsw.IsChecked) return;

            // A fresh random directory is made and registered before decryption starts, so it is
            // cleaned up even if decryption fails.
            currTempDir = GetTemporaryDirectory();
            // Decryption is asynchronous: it writes "<temp>\file.zip" and, since exportToDir is
            // true, extracts it into "<temp>\file\" (folder of the zip plus its name without
            // extension), after which fileDecryptionWorker_RunWorkerCompleted refreshes the list.
            DecryptFile(_path, currTempDir + "\\file.zip", passwordBox.Password, true);

            // The path box is set before extraction finishes because the completion handler
            // refreshes the viewer only if this text names an existing directory.
            tbFiPath.Text = currTempDir + "\\file\\";
            tbFiName.Text = Path.GetFileNameWithoutExtension(_path);
            openedEnaFromDir = Path.GetDirectoryName(_path);

            // The worker is already running while this modal box is open, so the list may be
            // filled in before or after the user dismisses it.
            System.Windows.MessageBox.Show("Decrypting file...\r\nPlease wait until the page updates automatically.\r\n\r\nFile: " + _path, "Decrypting...");
        }

        private void btnCtrlNew_Click(object sender, RoutedEventArgs e)
        {
            // Clear old dir
            if (Directory.Exists(currTempDir)) ClearDir(currTempDir);
            // Both fields are reset before a new root is created so navigation never points into
            // the deleted directory.
            currTempDir = currDir = string.Empty;
            currTempDir = GetTemporaryDirectory();
            // The "\file\" subfolder is created at once, unlike OpenENA where extraction creates
            // it, so RefreshDataViewer can list it right away.
            Directory.CreateDirectory(currTempDir + "\\file\\");
            tbFiPath.Text = currTempDir + "\\file\\";
            tbFiName.Text = "New ENA";
            openedEnaFromDir = string.Empty;
            
            RefreshDataViewer();
        }

        private void btnCtrlOpen_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog1 = new Microsoft.Win32.OpenFileDialog();
            openFileDialog1.Filter = "Encrypted Notepad Archives (*.ena)|*.ena";
            openFileDialog1.CheckFileExists = true;
            if (openFileDialog1.ShowDialog() == true)
            {
                OpenENA(openFileDialog1.FileName);
                AddLastUsedFile(openFileDialog1.FileName);
            }
        }

        private void btnCtrlSave_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog saveFileDialog1 = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog1.AddExtension = true;
            saveFileDialog1.FileName = tbFiName.Text + ".ena";
            saveFileDialog1.DefaultExt = "ena";
            saveFileDialog1.Filter = "All files|*.*";
            // Saves default to the folder the archive came from; for a new archive
            // openedEnaFromDir is empty, Directory.Exists fails and the dialog picks its own
            // folder.
            if (Directory.Exists(openedEnaFromDir)) saveFileDialog1.InitialDirectory = openedEnaFromDir;
            if (saveFileDialog1.ShowDialog() == false) { }
            else
            {
                // Check if password is given
                if (string.IsNullOrWhiteSpace(passwordBox.Password) && !(bool)cbUseDefaultPsw.IsChecked) return;

                // Load default password
                if (string.IsNullOrWhiteSpace(passwordBox.Password) && (bool)cbUseDefaultPsw.IsChecked)
                {
                    if (!LoadDefaultPsw())
                    {
                        System.Windows.MessageBox.Show("Failed to load default password!\r\nPlease specify the password.", "Secrurity Warning", MessageBoxButton.OK, MessageBoxImage.Hand);
                        return;
                    }
                }

                // The button stays disabled until dirEncryptionWorker_RunWorkerCompleted enables
                // it again, which keeps a second save from starting while the zip is being built.
                btnCtrlSave.IsEnabled = false;
                // The current contents of "<temp>\file\" are zipped and encrypted in the
                // background; the save dialog's chosen name is the final .ena path.
                EncryptDir(currTempDir + "\\file\\", saveFileDialog1.FileName, passwordBox.Password);
                AddLastUsedFile(saveFileDialog1.FileName);
                System.Windows.MessageBox.Show("Saving data to ENA...\r\nPlease wait until you get notified\r\n\r\nPath: " + currTempDir + "\\file\\", "Encrypting to ENA");
            }
        }

        private void btnCtrlRefresh_Click(object sender, RoutedEventArgs e)
        {
            if (Directory.Exists(currTempDir + "\\file\\")) RefreshDataViewer();
        }

        private void listBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Entries that start with a space are the navigation items added by PushDataViewer;
            // all other entries are names relative to currDir.
            if (listBox.SelectedIndex == -1) return;
            if (listBox.SelectedItem.ToString().StartsWith(" "))
            {
                // Going up strips the trailing backslash so GetParent returns the real parent:
                // "<temp>\file\sub\" becomes "<temp>\file\sub", whose parent is "<temp>\file", and
                // adding "\" gives the root, which PushDataViewer then hands to RefreshDataViewer.
                // At the root this item is ignored.
                if (listBox.SelectedItem.ToString().Contains("..") && currDir != currTempDir + "\\file\\") { currDir = Directory.GetParent(currDir.Substring(0, currDir.Length - 1)).FullName; if (!currDir.EndsWith("\\")) currDir += "\\"; PushDataViewer(); }
                else if (listBox.SelectedItem.ToString().Contains("<=")) RefreshDataViewer();
            }
            else
            {
                // Folder entries carry "\t*DIR*"; removing "*DIR*" and trimming drops the tab, so
                // "docs\t*DIR*" becomes "docs" and the target is currDir + "docs".
                var target = currDir + listBox.SelectedItem.ToString().Replace("*DIR*", "").Trim();
                // Files are opened through the shell with their associated program; folders become
                // the new currDir with a trailing backslash.
                if (IsPathFile(target)) { try { Process.Start(target); } catch (Exception ex) { System.Windows.MessageBox.Show("Failed to open file '" + target + "'!\r\n\r\n" + ex.Message, "Opening Error", MessageBoxButton.OK, MessageBoxImage.Hand); } }
                else { currDir = target + "\\"; PushDataViewer(); }
            }
        }

        private void RefreshCurrentDirDV()
        {
            // Redraws currDir rather than jumping to the root, so edits inside a subfolder keep
            // the user where they were.
            PushDataViewer();
        }

        private void RefreshDataViewer()
        {
            listBox.Items.Clear();
            // Always resets browsing to the archive root; callers in a subfolder use
            // PushDataViewer to stay put.
            currDir = currTempDir + "\\file\\";
            var add = new List<String>();
            add.AddRange(Directory.GetDirectories(currDir));
            add.AddRange(Directory.GetFiles(currDir));
            // Full paths are shown relative to currDir by removing that prefix, and folders get a
            // tab plus "*DIR*" so the open, delete, copy and move handlers can recover the name.
            foreach (var p in add) { if (IsPathFile(p)) listBox.Items.Add(p.Replace(currDir, "")); else listBox.Items.Add(p.Replace(currDir, "") + "\t*DIR*"); }
            tbFiPath.Text = currDir;
            // Size covers the whole archive tree, not just the shown folder, and is rounded down
            // by integer division: 1500 bytes shows as "1KB", 900 bytes as "0KB".
            lbFiSize.Content = Convert.ToString(GetDirSize(currTempDir + "\\file\\") / 1024) + "KB";
        }

        private void PushDataViewer()
        {
            // At the root the navigation items are not wanted, so the root listing is delegated.
            if(currDir == currTempDir + "\\file\\") { RefreshDataViewer(); return; }
            listBox.Items.Clear();
            var add = new List<String>();
            // Both items start with a space, which is how every click and button handler tells
            // them apart from real entries.
            add.Add(" <= [Back to root dir]");
            add.Add(" .. [Dir up]");
            add.AddRange(Directory.GetDirectories(currDir));
            add.AddRange(Directory.GetFiles(currDir));
            // The space test comes first because IsPathFile would throw on these pseudo-entries,
            // which are not paths.
            foreach (var p in add) { if (p.StartsWith(" ")) listBox.Items.Add(p); else if (IsPathFile(p)) listBox.Items.Add(p.Replace(currDir, "")); else listBox.Items.Add(p.Replace(currDir, "") + "\t*DIR*"); }
            tbFiPath.Text = currDir;
            lbFiSize.Content = Convert.ToString(GetDirSize(currTempDir + "\\file\\") / 1024) + "KB";
        }

        private void buttonOpenZip_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog1 = new Microsoft.Win32.OpenFileDialog();
            openFileDialog1.Filter = "ZIP Archives (*.zip)|*.zip|All Files|*.*";
            openFileDialog1.CheckFileExists = true;
            if (openFileDialog1.ShowDialog() == true)
            {
                textBoxZipPath.Text = openFileDialog1.FileName;
            }
        }

        private void buttonSaveEna_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog saveFileDialog1 = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog1.AddExtension = true;
            saveFileDialog1.FileName = "unnamed.ena";
            saveFileDialog1.DefaultExt = "ena";
            saveFileDialog1.Filter = "All files|*.*";
            if (saveFileDialog1.ShowDialog() == true)
            {
                textBoxOutputEnaPath.Text = saveFileDialog1.FileName;
            }
        }

        private void buttonStartZipToEna_Click(object sender, RoutedEventArgs e)
        {
            // Since && binds tighter than ||, this returns when the ZIP is missing, the output
            // path is not rooted, or no password was typed while the default-password option is
            // off.
            if (!File.Exists(textBoxZipPath.Text) || !IsValidPath(textBoxOutputEnaPath.Text) || string.IsNullOrWhiteSpace(passwordBox.Password) && !(bool)cbUseDefaultPsw.IsChecked) return;
            // Load default password
            if (string.IsNullOrWhiteSpace(passwordBox.Password) && (bool)cbUseDefaultPsw.IsChecked)
            {
                if (!LoadDefaultPsw())
                {
                    System.Windows.MessageBox.Show("Failed to load default password!\r\nPlease specify the password.", "Secrurity Warning", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
            }

            buttonStartZipToEna.IsEnabled = false;
            // The ZIP file itself is encrypted as is; nothing is extracted or re-zipped.
            EncryptFile(textBoxZipPath.Text, textBoxOutputEnaPath.Text, passwordBox.Password);
            System.Windows.MessageBox.Show("Working...\r\n\r\nSource: " + textBoxZipPath.Text + "\r\nTarget: " + textBoxOutputEnaPath.Text + "\r\nArgs: encrypt", "Background Process Started", MessageBoxButton.OK);
        }

        private void buttonOpenEna_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog1 = new Microsoft.Win32.OpenFileDialog();
            openFileDialog1.Filter = "Encrypted Notepad Archive (*.ena)|*.ena|All Files|*.*";
            openFileDialog1.CheckFileExists = true;
            if (openFileDialog1.ShowDialog() == true)
            {
                textBoxEnaPath.Text = openFileDialog1.FileName;
            }
        }

        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog saveFileDialog1 = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog1.AddExtension = true;
            saveFileDialog1.FileName = "unnamed.zip";
            saveFileDialog1.DefaultExt = "zip";
            saveFileDialog1.Filter = "All files|*.*";
            if (saveFileDialog1.ShowDialog() == true)
            {
                textBoxOutputPath.Text = saveFileDialog1.FileName;
            }
        }

        private void buttonStartEnaToZip_Click(object sender, RoutedEventArgs e)
        {
            // Same guard as the ZIP-to-ENA handler: an existing source, a rooted output path, and
            // either a typed password or the default-password option.
            if (!File.Exists(textBoxEnaPath.Text) || !IsValidPath(textBoxOutputPath.Text) || string.IsNullOrWhiteSpace(passwordBox.Password) && !(bool)cbUseDefaultPsw.IsChecked) return;
            // Load default password
            if (string.IsNullOrWhiteSpace(passwordBox.Password) && (bool)cbUseDefaultPsw.IsChecked)
            {
                if (!LoadDefaultPsw())
                {
                    System.Windows.MessageBox.Show("Failed to load default password!\r\nPlease specify the password.", "Secrurity Warning", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
            }

            buttonStartEnaToZip.IsEnabled = false;
            // With the "keep zip" box ticked exportToDir is false and only the decrypted ZIP is
            // written; unticked, it is also extracted into a folder named after the ZIP beside it,
            // e.g. "D:\out\a.zip" goes to "D:\out\a\".
            DecryptFile(textBoxEnaPath.Text, textBoxOutputPath.Text, passwordBox.Password, !(bool)(cbEnaToZip.IsChecked));
            System.Windows.MessageBox.Show("Working...\r\n\r\nSource: " + textBoxEnaPath.Text + "\r\nTarget: " + textBoxOutputPath.Text + "\r\nArgs: decrypt, keep zip: " + cbEnaToZip.IsChecked.ToString(), "Background Process Started", MessageBoxButton.OK);
        }

        //NOTE: [ SPECIAL FUNCTIONS ]

        private string GetTemporaryDirectory()
        {
            // GetRandomFileName yields a random name with no file created, so CreateDirectory
            // below makes a fresh folder under the user temp path.
            string tempDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(tempDirectory);
            // Registration happens before returning so even a directory that is never filled is
            // swept by the next startup or close.
            RegisterTempFile(tempDirectory);
            return tempDirectory;
        }

        private string CreateTmpFile()
        {
            string tempFile = string.Empty;
            try
            {
                // GetTempFileName creates a zero-byte file and returns its path; if it or the
                // attribute change throws, the error is only logged to the console.
                tempFile = Path.GetTempFileName();
                var fileInfo = new FileInfo(tempFile);
                fileInfo.Attributes = FileAttributes.Temporary;
            }
            catch (Exception e)
            {
                Console.WriteLine("Unable to create TEMP file or set its attributes: " + e.Message);
            }
            // Only a non-empty path is registered; when creation failed the empty string is
            // returned to the caller unregistered.
            if (!string.IsNullOrWhiteSpace(tempFile)) RegisterTempFile(tempFile);
            return tempFile;
        }

        private void ClearDir(string _path)
        {
            DirectoryInfo dir = new DirectoryInfo(_path);
            // Top-level files are deleted first and each subfolder recursively, leaving the folder
            // empty for the final Directory.Delete, which needs an empty folder.
            foreach (FileInfo file in dir.GetFiles()) { file.Delete(); }
            foreach (DirectoryInfo subDirectory in dir.GetDirectories()) { subDirectory.Delete(true); }
            Directory.Delete(_path);
        }

        private string[] GetUsedTempFiles()
        {
            try
            {
                string src = File.ReadAllText(startupPath + ".tempdata.enf");
                // Every line-break style is split on; the trailing break written by
                // RegisterTempFile yields a final empty entry, and a missing or unreadable log
                // yields null.
                return src.Split(new[] { "\r\n", Environment.NewLine, "\r", "\n" }, StringSplitOptions.None);
            }
            catch { return null; }
        }

        // Save temp files to .tempdata.enf
        private void RegisterTempFile(string _path)
        {
            // The log is created on first use and marked hidden so it stays out of the way beside
            // the executable.
            if (!File.Exists(startupPath + ".tempdata.enf"))
            {
                string tempDataPath = startupPath + ".tempdata.enf";
                File.Create(tempDataPath).Dispose();
                File.SetAttributes(tempDataPath, File.GetAttributes(tempDataPath) | FileAttributes.Hidden);
            }
            // Each path goes on its own CRLF-terminated line at the end of the file, which is the
            // format GetUsedTempFiles and Window_Closing split apart.
            using (FileStream fs = new FileStream(startupPath + ".tempdata.enf", FileMode.Append))
            using (TextWriter tw = new StreamWriter(fs))
            {
                tw.Write(_path + "\r\n");
                tw.Flush();
                fs.SetLength(fs.Position);
            }
        }

        private bool IsPathFile(string path)
        {
            // File.GetAttributes throws for paths that do not exist, so callers either know the
            // entry exists or wrap the call in a try.
            FileAttributes attr = File.GetAttributes(path);
            if ((attr & FileAttributes.Directory) == FileAttributes.Directory) return false;
            else return true;
        }

        private bool IsValidPath(string path, bool allowRelativePaths = false)
        {
            bool isValid = true;
            try
            {
                // GetFullPath is called only so malformed paths throw and are reported as invalid
                // by the catch.
                string fullPath = Path.GetFullPath(path);
                if (allowRelativePaths)
                    isValid = Path.IsPathRooted(path);
                else
                {
                    string root = Path.GetPathRoot(path);
                    // The root must contain more than slashes: "C:\x.zip" has root "C:\" which
                    // trims to "C:" and passes, "\x.zip" has root "\" which trims to "" and fails,
                    // and "x.zip" has an empty root and fails.
                    isValid = string.IsNullOrEmpty(root.Trim(new char[] { '\\', '/' })) == false;
                }
            }
            catch (Exception) { isValid = false; }
            return isValid;
        }

        private long GetDirSize(string path)
        {
            long size = 0;
            DirectoryInfo dinfo = new DirectoryInfo(path);
            // Sums file lengths across the entire subtree; folders themselves add nothing, so an
            // empty tree gives 0.
            foreach (FileInfo fi in dinfo.GetFiles("*", SearchOption.AllDirectories)) { size += fi.Length; }
            return size;
        }

        private void CopyDir(string SourcePath, string DestinationPath)
        {
            // Folder structure is recreated first by swapping the source prefix for the
            // destination, e.g. "C:\a\x\y" copied from "C:\a" to "D:\b" becomes "D:\b\x\y", so the
            // file copies below always have a parent folder.
            foreach (string dirPath in Directory.GetDirectories(SourcePath, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dirPath.Replace(SourcePath, DestinationPath));

            // Files are copied with overwrite enabled, so existing files at the destination are
            // replaced.
            foreach (string newPath in Directory.GetFiles(SourcePath, "*.*", SearchOption.AllDirectories))
                File.Copy(newPath, newPath.Replace(SourcePath, DestinationPath), true);
        }

        private void MoveDir(string SourcePath, string DestinationPath)
        {
            foreach (string dirPath in Directory.GetDirectories(SourcePath, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dirPath.Replace(SourcePath, DestinationPath));

            foreach (string newPath in Directory.GetFiles(SourcePath, "*.*", SearchOption.AllDirectories))
                File.Move(newPath, newPath.Replace(SourcePath, DestinationPath));

            // By now every file has been moved out, so the recursive delete removes only the
            // emptied source folders.
            Directory.Delete(SourcePath, true);
        }

        private bool LoadDefaultPsw()
        {
            // Mode 2 of PasswordDialog is used here, as opposed to mode 0 in the constructor; the
            // answer is written into passwordBox so the caller's following reads of
            // passwordBox.Password use it.
            PasswordDialog pd = new PasswordDialog("Package Manager", 2);
            if(pd.ShowDialog() == true)
            {
                passwordBox.Password = pd.Answer;
                return true;
            }
            else return false;
        }

        // [ ENCRYPT & DECRYPT FUNCTIONS ]

        private void EncryptFile(string file, string encryptedFile, string password)
        {
            // Each call builds its own worker, so DoWork runs on a thread-pool thread while
            // RunWorkerCompleted runs back on the UI thread, where it may touch controls.
            var backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.DoWork += fileEncryptionWorker_DoWork;
            backgroundWorker.RunWorkerCompleted += fileEncryptionWorker_RunWorkerCompleted;
            // Arguments travel as a string array whose order the DoWork handler relies on: source,
            // destination, password.
            backgroundWorker.RunWorkerAsync(new string[] { file, encryptedFile, password });
        }

        private void DecryptFile(string encryptedFile, string file, string password, bool exportToDir)
        {
            var backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.DoWork += fileDecryptionWorker_DoWork;
            backgroundWorker.RunWorkerCompleted += fileDecryptionWorker_RunWorkerCompleted;
            // The bool is passed as "True" or "False" text and parsed back with Convert.ToBoolean
            // in fileDecryptionWorker_DoWork.
            backgroundWorker.RunWorkerAsync(new string[] { encryptedFile, file, password, exportToDir.ToString() });
        }

        private void EncryptDir(string dirPath, string outputEnaPath, string password)
        {
            var backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.DoWork += dirEncryptionWorker_DoWork;
            backgroundWorker.RunWorkerCompleted += dirEncryptionWorker_RunWorkerCompleted;
            backgroundWorker.RunWorkerAsync(new string[] { dirPath, outputEnaPath, password });
        }

        // WORKER EVENTS

        private void fileEncryptionWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            RaptorLibrary.Encryption.AES256CBC_Hashed enc = new RaptorLibrary.Encryption.AES256CBC_Hashed();
            string[] args = (string[])e.Argument;
            string file = args[0]; // file
            string encFile = args[1]; // encryptedFile
            string pw = args[2]; // password

            // Only the library's success flag is turned into a message; an exception here is not
            // caught and leaves e.Result unset.
            bool res = enc.EncryptFileCopy(file, encFile, pw);
            string msg = "";
            if (res) msg = "Successfully encrypted '" + file + "' to '" + encFile + "'!";
            else msg = "Failed to encrypt '" + file + "'!";
            e.Result = msg;
        }

        private void fileEncryptionWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            System.Windows.MessageBox.Show(e.Result.ToString(), "Finished ZIP to ENA encryption");
            buttonStartZipToEna.IsEnabled = true;
        }

        private void fileDecryptionWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            RaptorLibrary.Encryption.AES256CBC_Hashed enc = new RaptorLibrary.Encryption.AES256CBC_Hashed();
            string[] args = (string[])e.Argument;
            string encFile = args[0]; // encryptedFile
            string file = args[1]; // file
            string pw = args[2]; // password
            // Index 3 holds the exportToDir text added by DecryptFile.
            bool extToDir = Convert.ToBoolean(args[3]);

            string msg = "";
            try
            {
                // Decryption writes the ZIP to the target path; when extraction is requested, that
                // ZIP is then unpacked into a folder named after it, and any extraction error
                // replaces the message through the catch.
                bool res = enc.DecryptFileCopy(encFile, file, pw);
                if (!extToDir && res) msg = "Successfully decrypted '" + encFile + "' to '" + file + "'!";
                else if (res) { string dirTo = Path.GetDirectoryName(file) + "\\" + Path.GetFileNameWithoutExtension(file) + "\\"; if (!Directory.Exists(dirTo)) Directory.CreateDirectory(dirTo); ZipFile.ExtractToDirectory(file, dirTo); msg = "Successfully decrypted '" + encFile + "' and extracted contents to '" + dirTo + "'!"; }
                else { msg = "Failed to decrypt '" + file + "'!"; }
            }
            catch (Exception ex) { msg = "Failed to extract '" + file + "'!\r\n" + ex.Message; }
            e.Result = msg;
        }

        private void fileDecryptionWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            System.Windows.MessageBox.Show(e.Result.ToString(), "Finished ENA extraction");
            buttonStartEnaToZip.IsEnabled = true;
            // For an opened archive tbFiPath holds "<temp>\file\", which exists only once
            // extraction has created it, so the root listing is shown as soon as the data is
            // ready.
            if (Directory.Exists(tbFiPath.Text)) RefreshDataViewer();
        }

        private void dirEncryptionWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            RaptorLibrary.Encryption.AES256CBC_Hashed enc = new RaptorLibrary.Encryption.AES256CBC_Hashed();
            string[] args = (string[])e.Argument;
            string file = args[0]; // file
            string encFile = args[1]; // encryptedFile
            string pw = args[2]; // password

            // The input path ends with a backslash, so it is trimmed before GetParent:
            // "<temp>\file\" gives "<temp>", and the intermediate ZIP lands inside the registered
            // temp directory where cleanup will remove it.
            string tempZip = Directory.GetParent(file.Substring(0, file.Length - 1)).FullName + "\\new-enc-file.zip";
            string msg = "";
            try
            {
                // ZipFile.CreateFromDirectory throws if its target exists, so a ZIP left by an
                // earlier save is deleted first.
                if (File.Exists(tempZip)) File.Delete(tempZip);
                ZipFile.CreateFromDirectory(file, tempZip);
                // The ZIP is built from the folder's contents without a base-folder entry,
                // matching what fileDecryptionWorker_DoWork extracts into "<temp>\file\" on the
                // next open.
                bool res = enc.EncryptFileCopy(tempZip, encFile, pw);
                if (!res) msg = "Successfully zipped '" + file + "', FAILED to encrypt '" + tempZip + "'!";
                else msg = "Successfully encrypted '" + file + "' to '" + encFile + "'!";
            }
            catch (Exception ex) { msg = "Failed to zip '" + file + "'!\r\n" + ex.Message; }

            e.Result = msg;
        }

        private void dirEncryptionWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            System.Windows.MessageBox.Show(e.Result.ToString(), "Saved ENA");
            // Re-enables the save button that btnCtrlSave_Click disabled, whatever the message
            // says.
            btnCtrlSave.IsEnabled = true;
        }

        private void cbUseDefaultPsw_Changed(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Xml.XmlDocument xD = new XmlDocument();
                xD.Load(startupPath + "configuration.enf");
                // The checkbox state is written as "True" or "False" so LoadConfig's
                // Convert.ToBoolean can read it back; a missing config or node is ignored.
                xD.SelectSingleNode("xml/encryption/useDefPsw").InnerText = cbUseDefaultPsw.IsChecked.Value.ToString();
                xD.Save(startupPath + "configuration.enf");
            }
            catch { }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            List<string> cp = new List<string>();
            try
            {
                // Same sweep as the constructor, applied to the temp directories registered during
                // this session; a missing log leaves the list empty.
                string src = File.ReadAllText(startupPath + ".tempdata.enf");
                cp = new List<string>(src.Split(new[] { "\r\n", Environment.NewLine, "\r", "\n" }, StringSplitOptions.None));
            }
            catch { }

            // Each entry is handled inside its own try so an empty line, a vanished path or a
            // locked file does not stop the rest.
            foreach (string p in cp)
            {
                try
                {
                    if (IsPathFile(p)) { if (File.Exists(p)) File.Delete(p); }
                    else { if (Directory.Exists(p)) ClearDir(p); }
                }
                catch { }
            }
            // The log is removed once its entries are handled; a leftover log triggers the same
            // sweep at the next startup.
            try { File.Delete(startupPath + ".tempdata.enf"); }
            catch { }
        }

        // Create a new file in the current directory
        private void btnEdtNewF_Click(object sender, RoutedEventArgs e)
        {
            PmEdtDialog pmEditD = new PmEdtDialog(currDir, "Enter a title for the new file", "New File");
            if (pmEditD.ShowDialog() == true)
            {
                try
                {
                    // The dialog's answer is appended to currDir as a file name; Dispose releases
                    // the handle so the new empty file can be opened or deleted at once.
                    File.Create(currDir + pmEditD.Answer).Dispose();
                }
                catch (Exception ex) { System.Windows.MessageBox.Show("Failed to create the file '" + currDir + pmEditD.Answer + "'\r\n\r\n" + ex.Message, "ERROR"); }
            }
            // The listing is redrawn whether the dialog was accepted, cancelled or failed.
            RefreshCurrentDirDV();
        }

        // Create a new folder in the current directory
        private void btnEdtNewD_Click(object sender, RoutedEventArgs e)
        {
            PmEdtDialog pmEditD = new PmEdtDialog(currDir, "Enter a title for the new directory", "New Directory");
            if (pmEditD.ShowDialog() == true)
            {
                try
                {
                    Directory.CreateDirectory(currDir + pmEditD.Answer);
                }
                catch (Exception ex) { System.Windows.MessageBox.Show("Failed to create the directory '" + currDir + pmEditD.Answer + "'\r\n\r\n" + ex.Message, "ERROR"); }
            }
            RefreshCurrentDirDV();
        }

        // Delete currently selected file or dir
        private void btnEdtDelete_Click(object sender, RoutedEventArgs e)
        {
            if (listBox.SelectedIndex == -1) return;
            if (listBox.SelectedItem.ToString().StartsWith(" ")) return;
            // Navigation items are rejected above, so the target is always a real entry name
            // recovered from the "\t*DIR*" form.
            var target = currDir + listBox.SelectedItem.ToString().Replace("*DIR*", "").Trim();
            try
            {
                // Folders are deleted recursively with all their contents.
                if (IsPathFile(target)) File.Delete(target);
                else Directory.Delete(target, true);
            }
            catch (Exception ex) { System.Windows.MessageBox.Show("Failed to delete the entry '" + target + "'\r\n\r\n" + ex.Message, "ERROR"); }
            RefreshCurrentDirDV();
        }

        // Open currently selected file or open dir entry
        private void btnEdtOpen_Click(object sender, RoutedEventArgs e)
        {
            if (listBox.SelectedIndex == -1) return;
            if (listBox.SelectedItem.ToString().StartsWith(" "))
            {
                // Same navigation as the double-click handler, so the open button and a double
                // click behave identically.
                if (listBox.SelectedItem.ToString().Contains("..") && currDir != currTempDir + "\\file\\") { currDir = Directory.GetParent(currDir.Substring(0, currDir.Length - 1)).FullName; if (!currDir.EndsWith("\\")) currDir += "\\"; PushDataViewer(); }
                else if (listBox.SelectedItem.ToString().Contains("<=")) RefreshDataViewer();
            }
            else
            {
                var target = currDir + listBox.SelectedItem.ToString().Replace("*DIR*", "").Trim();
                if (IsPathFile(target)) { try { Process.Start(target); } catch (Exception ex) { System.Windows.MessageBox.Show("Failed to open file '" + target + "'!\r\n\r\n" + ex.Message, "Opening Error", MessageBoxButton.OK, MessageBoxImage.Hand); } }
                else { currDir = target + "\\"; PushDataViewer(); }
            }
        }

        // Import selected files to current dir
        private void btnEdtImportF_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog1 = new Microsoft.Win32.OpenFileDialog();
            openFileDialog1.Filter = "All files|*.*";
            openFileDialog1.Multiselect = true;
            openFileDialog1.Title = "Import to current directory...";
            openFileDialog1.CheckFileExists = true;
            if (openFileDialog1.ShowDialog() == true)
            {
                foreach (String s in openFileDialog1.FileNames)
                {
                    // File.Copy does not overwrite here, so a name that already exists in currDir
                    // throws and that file is skipped without a message.
                    try { var fileInfo = new System.IO.FileInfo(s); File.Copy(fileInfo.FullName, currDir + fileInfo.Name); }
                    catch { }
                }
            }
            RefreshCurrentDirDV();
        }

        // Import selected directory to current dir
        private void btnEdtImportD_Click(object sender, RoutedEventArgs e)
        {
            string target = "";
            Ookii.Dialogs.Wpf.VistaFolderBrowserDialog ovfbd = new Ookii.Dialogs.Wpf.VistaFolderBrowserDialog();
            // If the dialog is cancelled target stays empty, Directory.Exists fails and nothing is
            // imported.
            if(ovfbd.ShowDialog(this).GetValueOrDefault())
            {
                target = ovfbd.SelectedPath;
            }

            if(Directory.Exists(target))
            {
                DirectoryInfo dirInfo = new DirectoryInfo(target);
                // The chosen folder is copied under its own name, e.g. importing "D:\photos" into
                // currDir gives currDir + "photos" with its full subtree.
                if (!Directory.Exists(currDir + dirInfo.Name)) Directory.CreateDirectory(currDir + dirInfo.Name);
                CopyDir(target, currDir + dirInfo.Name);
            }
            RefreshCurrentDirDV();
        }

        // Copy currently selected entry
        private void btnEdtCopy_Click(object sender, RoutedEventArgs e)
        {
            if (listBox.SelectedIndex == -1) return;
            if (listBox.SelectedItem.ToString().StartsWith(" ")) return;
            var target = listBox.SelectedItem.ToString().Replace("*DIR*", "").Trim();
            var targetPath = currDir + target;
            // Files go through a save dialog naming the exact destination file, while folders go
            // through a folder picker that receives a subfolder of the same name.
            if (IsPathFile(targetPath)) 
            {
                // Get file name
                FileInfo fileInfo = new FileInfo(targetPath);
                // Open save dialog
                Microsoft.Win32.SaveFileDialog saveFileDialog1 = new Microsoft.Win32.SaveFileDialog();
                saveFileDialog1.Filter = "All files|*.*";
                saveFileDialog1.FileName = fileInfo.Name;
                saveFileDialog1.DefaultExt = fileInfo.Extension;
                saveFileDialog1.AddExtension = true;
                saveFileDialog1.CheckPathExists = true;
                saveFileDialog1.Title = "Select destination to copy file...";
                saveFileDialog1.InitialDirectory = currDir;
                // Show dialog
                if (saveFileDialog1.ShowDialog() == true)
                {
                    // No overwrite flag is passed, so an existing destination file throws and is
                    // reported through the message box.
                    try { File.Copy(targetPath, saveFileDialog1.FileName); }
                    catch (Exception ex) { System.Windows.MessageBox.Show("Failed to copy file '" + target + "' to new directory.\r\n\r\n" + ex.Message, "Failed to move", MessageBoxButton.OK, MessageBoxImage.Hand); }
                }
            }
            else 
            {
                string destTo = "";
                Ookii.Dialogs.Wpf.VistaFolderBrowserDialog ovfbd = new Ookii.Dialogs.Wpf.VistaFolderBrowserDialog();
                if (ovfbd.ShowDialog(this).GetValueOrDefault())
                {
                    // The copy goes into a subfolder named after the entry, e.g. "docs" picked
                    // into "E:\backup" becomes "E:\backup\docs\".
                    destTo = ovfbd.SelectedPath + "\\" + target + "\\";
                }
                try 
                {
                    if (!Directory.Exists(destTo)) Directory.CreateDirectory(destTo);
                    CopyDir(targetPath, destTo);
                }
                catch (Exception ex) { System.Windows.MessageBox.Show("Failed to copy directory '" + target + "' to new directory.\r\n\r\n" + ex.Message, "Failed to copy", MessageBoxButton.OK, MessageBoxImage.Hand); }
            }
        }

        // Move currently selected entry
        private void btnEdtMove_Click(object sender, RoutedEventArgs e)
        {
            if (listBox.SelectedIndex == -1) return;
            if (listBox.SelectedItem.ToString().StartsWith(" ")) return;
            var target = listBox.SelectedItem.ToString().Replace("*DIR*", "").Trim();
            var targetPath = currDir + target;
            if (IsPathFile(targetPath))
            {
                // Get file name
                FileInfo fileInfo = new FileInfo(targetPath);
                // Open save dialog
                Microsoft.Win32.SaveFileDialog saveFileDialog1 = new Microsoft.Win32.SaveFileDialog();
                saveFileDialog1.Filter = "All files|*.*";
                saveFileDialog1.FileName = fileInfo.Name;
                saveFileDialog1.DefaultExt = fileInfo.Extension;
                saveFileDialog1.AddExtension = true;
                saveFileDialog1.CheckPathExists = true;
                saveFileDialog1.Title = "Select destination to move file...";
                saveFileDialog1.InitialDirectory = currDir;
                // Show dialog
                if (saveFileDialog1.ShowDialog() == true)
                {
                    // File.Move takes the file out of the archive tree; the listing is not redrawn
                    // here, so the entry stays visible until the next refresh.
                    try { File.Move(targetPath, saveFileDialog1.FileName); }
                    catch (Exception ex) { System.Windows.MessageBox.Show("Failed to move file '" + target + "' to new directory.\r\n\r\n" + ex.Message, "Failed to move", MessageBoxButton.OK, MessageBoxImage.Hand); }
                }
            }
            else // Is target path as dir
            {
                string destTo = "";
                Ookii.Dialogs.Wpf.VistaFolderBrowserDialog ovfbd = new Ookii.Dialogs.Wpf.VistaFolderBrowserDialog();
                if (ovfbd.ShowDialog(this).GetValueOrDefault())
                {
                    // As in the copy handler, the destination is a subfolder of the picked folder
                    // named after the entry.
                    destTo = ovfbd.SelectedPath + "\\" + target + "\\";
                }
                try 
                {
                    if (!Directory.Exists(destTo)) Directory.CreateDirectory(destTo);
                    // MoveDir recreates the tree at the destination, moves every file and then
                    // deletes the source folder.
                    MoveDir(targetPath, destTo);
                }
                catch (Exception ex) { System.Windows.MessageBox.Show("Failed to move directory '" + target + "' to new directory.\r\n\r\n" + ex.Message, "Failed to move", MessageBoxButton.OK, MessageBoxImage.Hand); }
            }
        }

        private void AddLastUsedFile(string path)
        {
            try
            {
                string src = File.ReadAllText(startupPath + ".lastfiles.enf");
                // The last-used list is most-recent-first: an already listed path is moved to the
                // top, otherwise it is prepended; if .lastfiles.enf does not exist, ReadAllText
                // throws and the failure is only written to the console.
                if (src.Contains(path))
                {
                    // Splitting yields one list item per line, so Remove drops the first line
                    // equal to the path before it is reinserted at index 0.
                    List<string> cp = new List<string>(src.Split(new[] { "\r\n", Environment.NewLine, "\r", "\n" }, StringSplitOptions.None));
                    cp.Remove(path);
                    cp.Insert(0, path);

                    using (FileStream fs = new FileStream(startupPath + ".lastfiles.enf", FileMode.Open))
                    using (TextWriter tw = new StreamWriter(fs))
                    {
                        // The file is rewritten from its start, joining the lines with
                        // Environment.NewLine.
                        tw.Write(string.Join(Environment.NewLine, cp.ToArray()));
                        tw.Flush();
                        // Truncating at the written position removes leftover bytes when the new
                        // text is shorter than the old file.
                        fs.SetLength(fs.Position);
                    }
                }
                else
                {
                    // A new path goes in front of the existing text, so the newest file always
                    // comes first.
                    src = path + Environment.NewLine + src;
                    using (FileStream fs = new FileStream(startupPath + ".lastfiles.enf", FileMode.Open))
                    using (TextWriter tw = new StreamWriter(fs))
                    {
                        tw.Write(src);
                        tw.Flush();
                        fs.SetLength(fs.Position);
                    }
                }
            }
            catch (Exception ex) { Console.WriteLine("\r\nEXCEPTION\r\n" + ex.Message + "\r\n" + ex + "\r\n"); }
        }

        private void btnOpenFFE_Click(object sender, RoutedEventArgs e)
        {
            if(File.Exists(startupPath + "FastFileEncrypter.exe"))
            {
                // The helper executable is looked for only in the application folder and started
                // without arguments.
                Process.Start(startupPath + "FastFileEncrypter.exe");
            }
            else System.Windows.MessageBox.Show("FastFileEncrypter.exe was moved, renamed or deleted!\r\nPlease rerun the Encrypted Notepad setup or download Fast File Encrypter seperatly from our website.", "Missing file");
        }
    }
}
