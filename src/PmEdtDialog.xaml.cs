/*
 * Asks the user for a name, showing the given description as the heading, the path as the file
 * line and the given window title. OK closes the dialog only when the text box has non-blank text.
 * The caller then reads the entry through Answer.
 */
using Microsoft.Win32;
using RaptorLibrary.Encryption;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;

namespace EncryptedNotepad
{
    /// <summary>
    /// Interaction logic for PmEdtDialog.xaml
    /// </summary>
    public partial class PmEdtDialog : Window
    {
        public PmEdtDialog(string path, string dscr, string title)
        {
            this.InitializeComponent();

            lblHead.Content = dscr;
            lblFile.Content = "File: " + path;
            Title = title;
        }

        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            // Text made only of whitespace counts as empty and keeps the dialog open.
            if (!string.IsNullOrWhiteSpace(tb.Text))
            {
                DialogResult = true;
            }
            else
            {
                System.Windows.MessageBox.Show("Please enter a name!");
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Holds the raw text box content, with no trimming, for the caller to read after the
        /// dialog closes with true.
        /// </summary>
        public string Answer
        {
            get { return tb.Text; }
        }
    }
}
