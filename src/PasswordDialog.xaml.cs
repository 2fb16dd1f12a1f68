/*
 * Asks the user for a file password, and can also save or load a default password kept encrypted
 * in a ".backup.enf" file next to the executable. The operation code given to the constructor
 * picks the mode: 1 saves the typed password as the default, 2 tries to load the default as soon
 * as the window opens, and any other value is a plain prompt. The caller reads the result through
 * Answer after the dialog closes.
 */
using Microsoft.Win32;
using RaptorLibrary.Encryption;
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace EncryptedNotepad
{
    /// <summary>
    /// Interaction logic for PasswordDialog.xaml
    /// </summary>
    public partial class PasswordDialog : Window
    {
        /// <summary>
        /// Holds the mode from the constructor: 1 is set-default, 2 is auto-load, and other values
        /// are a plain prompt.
        /// </summary>
        private int operationKey = 0;
        private string startupPath = "";

        public PasswordDialog(string filename, int operation)
        {
            this.InitializeComponent();

            lblFile.Content = "File: " + filename;
            operationKey = operation;
            // CodeBase is a file URI, so GetDirectoryName leaves a "file:\" prefix that Replace
            // strips; the trailing backslash lets the file name be added straight on.
            startupPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase).Replace(@"file:\", "") + "\\";

            //set 
            if (operation == 1)
            {
                lblHead.Content = "Set default password";
                btnOpenDefault.IsEnabled = false;
                btnOpen.Content = "Save";
                lblFile.Content = "";
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // In auto-load mode the dialog closes with true if the default loads; if it fails, the
            // password box stays blank and the dialog closes with false, with no message shown.
            if (operationKey == 2)
            {
                btnOpenDefault_Click(null, null);
                if (string.IsNullOrWhiteSpace(passwordBox.Password))
                    DialogResult = false;
            }
        }

        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(passwordBox.Password))
            {
                //save the default password the way btnOpenDefault_Click reads it
                if (operationKey == 1)
                {
                    // In set-default mode the dialog closes only after the default file is
                    // written.
                    try
                    {
                        AES256CBC aes = new AES256CBC();
                        // The salt is fixed rather than generated, so btnOpenDefault_Click can
                        // decrypt the file with the same salt bytes.
                        aes.autoSalt = false;
                        aes.saltBytes = new byte[8];
                        File.WriteAllBytes(startupPath + ".backup.enf", aes.EncryptByte(System.Text.Encoding.UTF8.GetBytes(passwordBox.Password), "DEFAULT_PASSWORD_KEY_PLACEHOLDER"));
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show("Failed to save your default password!\r\n" + ex.Message);
                        // Returning here keeps the dialog open, so the user can try again or
                        // cancel.
                        return;
                    }
                }
                DialogResult = true;
            }
            else
            {
                System.Windows.MessageBox.Show("Please enter a password!");
            }
        }

        private void btnOpenDefault_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                AES256CBC aes = new AES256CBC();
                aes.autoSalt = false;
                // This must stay byte-for-byte equal to the salt used when saving in
                // btnOpen_Click, or decryption fails.
                aes.saltBytes = new byte[]
                {
                    0,0,0,0,0,0,0,0
                };

                // A missing or unreadable file throws, and the catch below handles it, so
                // DialogResult is set only after a successful load.
                passwordBox.Password = System.Text.Encoding.UTF8.GetString(aes.ReadEncryptedFileReturnDecrypted(startupPath + ".backup.enf", "DEFAULT_PASSWORD_KEY_PLACEHOLDER"));
                DialogResult = true;
            }
            catch (Exception)
            {
                // Auto-load mode stays silent, because Window_Loaded closes the dialog itself.
                if (operationKey != 2)
                    System.Windows.MessageBox.Show("Unable to find your default password!");
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Holds the typed or loaded password; the caller reads it once ShowDialog has returned
        /// true.
        /// </summary>
        public string Answer
        {
            get { return passwordBox.Password; }
        }
    }
}
