/*
 * Implements the main window of a rich-text editor that reads and writes plain RTF files and
 * password-encrypted ".enc" files. A file reaches the RichTextBox named Workspace through the
 * constructor's path argument or the open button. For ".enc" files both routes ask a
 * PasswordDialog for the password and decrypt with AES256CBC_Hashed, then load the RTF bytes into
 * a TextRange spanning the whole document. The field path holds the file being edited and tbPsw
 * holds the password reused on save; an empty path makes saving ask for a file name. Two
 * checkboxes stored in configuration.enf decide whether saving warns about unencrypted output or
 * fetches a default password, and opened or saved names are prepended to a recent-files list in
 * .lastfiles.enf.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RaptorLibrary.Encryption;
using System.Xml;
using System.IO;
using System.Reflection;

namespace EncryptedNotepad
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Full name of the file being edited; empty means no file is bound, so btn_SaveDoc_Click
        /// shows a save dialog. Whether the name ends in "enc" decides if a save encrypts.
        /// </summary>
        private string path = "";
        /// <summary>
        /// Directory of the executable with a trailing backslash; it prefixes configuration.enf,
        /// .lastfiles.enf and Converter.exe.
        /// </summary>
        private string startupPath = "";

        /// <summary>
        /// Fills the font combo boxes, loads the settings, then opens _path if it names an existing
        /// file. A name ending in "enc" goes through the password dialog and decryption, one ending
        /// in "doc" or "rtf" is loaded as RTF directly, and any other name clears path so the
        /// window starts as a new unsaved document.
        /// </summary>
        public MainWindow(string _path)
        {
            InitializeComponent();
            _fontFamily.ItemsSource = Fonts.SystemFontFamilies;
            _fontSize.ItemsSource = FontSizes;

            // CodeBase is a URI, so GetDirectoryName yields a form like "file:\C:\App"; removing
            // "file:\" and appending a backslash gives "C:\App\".
            startupPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase).Replace("file:\\", "") + "\\";

            // Has to run after startupPath is set, because LoadConfig reads configuration.enf from
            // that directory.
            LoadConfig();

            if (!string.IsNullOrWhiteSpace(_path) && File.Exists(_path))
            {
                path = _path;
                if (path.EndsWith("enc"))
                {
                    // Mode 0 is the same one btn_OpenDoc_Click uses when opening an encrypted
                    // file; LoadDefaultPsw uses 2 and btn_SetDefaultPsw_Click uses 1.
                    PasswordDialog _passwordBox = new PasswordDialog(path, 0);

                    bool? result = _passwordBox.ShowDialog();
                    if (result == true)
                    {
                        byte[] data = null;

                        try
                        {
                            AES256CBC_Hashed aes = new AES256CBC_Hashed();
                            // A wrong password or an unreadable file surfaces as an exception. The
                            // catch reports it and clears path, so a later save does not overwrite
                            // this file.
                            data = aes.ReadEncryptedFileReturnDecrypted(path, _passwordBox.Answer);
                        }
                        catch
                        {
                            MessageBox.Show("Failed to open the file!\r\n\r\nPlease make sure that\r\n1. You entered the correct password.\r\n2. The file was created with Encrypted Notepad 1.2 or newer (otherwise use the converter).\r\n3. The file is a encrypted RTF-file (ending .enc)", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
                            path = string.Empty;
                            return;
                        }

                        // A range from ContentStart to ContentEnd makes Load replace the whole
                        // document rather than insert at the caret.
                        TextRange range = new TextRange(Workspace.Document.ContentStart, Workspace.Document.ContentEnd);
                        MemoryStream stream = new MemoryStream(data);
                        try
                        {
                            range.Load(stream, DataFormats.Rtf);
                            // The password is stored only after the RTF has loaded, so a later
                            // save re-encrypts the file with the same password.
                            tbPsw.Password = _passwordBox.Answer;
                        }
                        catch
                        {
                            MessageBox.Show("Unable to read text!\r\nInvalid Password? Unsupported file?\r\nExiting...", "FAILURE", MessageBoxButton.OK, MessageBoxImage.Error);
                            // Decrypted bytes that are not readable RTF end the session by closing
                            // the window.
                            this.Close();
                        }
                        
                        stream.Close();
                    }
                    else
                    {
                        // Cancelling the dialog leaves the document empty and unbound.
                        MessageBox.Show("Unable to open encrypted file without password!", "Warning", MessageBoxButton.OK, MessageBoxImage.Error);
                        path = string.Empty;
                    }
                }
                else if (path.EndsWith("doc") || path.EndsWith("rtf"))
                {
                    try
                    {
                        TextRange range = new TextRange(Workspace.Document.ContentStart, Workspace.Document.ContentEnd);
                        // FileMode.Open throws if the file is gone since the File.Exists check;
                        // the catch below reports it and unbinds the path.
                        using (FileStream fStream = new FileStream(path, FileMode.Open))
                            range.Load(fStream, DataFormats.Rtf);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Failed to open the file!\r\n" + ex.Message, "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
                        path = string.Empty;
                    }
                }
                else path = string.Empty;
            }
        }

        /// <summary>
        /// Reads two booleans under xml/encryption into the checkboxes. Convert.ToBoolean accepts
        /// the lowercase "true" and "false" that encConfig_Changed writes. A missing file, a
        /// missing node (SelectSingleNode returns null, so InnerText throws) or text that is not a
        /// boolean all end in the catch; a checkbox set before the failure keeps its new value.
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(startupPath + "configuration.enf");

                cbWarnUnenc.IsChecked = Convert.ToBoolean(doc.SelectSingleNode("xml/encryption/warnUnenc").InnerText);
                cbUseDefPsw.IsChecked = Convert.ToBoolean(doc.SelectSingleNode("xml/encryption/useDefPsw").InnerText);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to load the configuration: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds a new array on each read; the values are WPF font sizes in device-independent
        /// units, bound once as the size combo's items in the constructor.
        /// </summary>
        public double[] FontSizes
        {
            get
            {
                return new double[] { 3, 4, 5, 6, 6.5, 7, 7.5, 8, 8.5, 9, 9.5, 10, 10.5, 11, 11.5, 12, 12.5, 13, 13.5, 14, 15, 16, 17, 18, 19, 20, 22, 24, 26, 28, 30, 32, 34, 36, 38, 40, 44, 48, 52, 56, 60, 64, 68, 72, 76, 80, 88, 96, 104, 112, 120, 128, 136, 144 };
            }
        }

        #region Font
        /// <summary>
        /// A null value is ignored; anything else is applied to the current Workspace selection.
        /// </summary>
        private void ApplyPropertyValueToSelectedText(DependencyProperty formattingProperty, object value)
        {
            if (value == null) return;

            // Apply the value to the selected text.
            Workspace.Selection.ApplyPropertyValue(formattingProperty, value);
        }
        #endregion

        #region YourCode
        #region Font Family
        /// <summary>
        /// Applies the current font family to the text selected
        /// </summary>
        private void FontFamily_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // When the selection is cleared, AddedItems is empty and indexing it throws; the
                // empty catch turns that into a no-op.
                FontFamily fontfamily = (FontFamily)e.AddedItems[0];
                ApplyPropertyValueToSelectedText(TextElement.FontFamilyProperty, fontfamily);
            }
            catch (Exception) { }
        }
        #endregion

        #region Font Size
        /// <summary>
        /// Applies the current font size to the text selected
        /// </summary>
        private void FontSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // UpdateSelectedFontSize may set the combo's value to null on mixed sizes; a
                // resulting change with no added items throws on the index and is absorbed here.
                ApplyPropertyValueToSelectedText(TextElement.FontSizeProperty, e.AddedItems[0]);
            }
            catch (Exception) { }
        }
        #endregion

        #region Setting Current Right Button
        /// <summary>
        /// Operations responsible for checking the proper buttons.
        /// </summary>
        private void UpdateItemCheckedState(System.Windows.Controls.Primitives.ToggleButton button, DependencyProperty formattingProperty, object expectedValue)
        {
            // For a selection with mixed values, such as half bold text, GetPropertyValue returns
            // UnsetValue, so the button ends up unchecked.
            object currentValue = Workspace.Selection.GetPropertyValue(formattingProperty);
            button.IsChecked = (currentValue != DependencyProperty.UnsetValue) && (currentValue != null) && (currentValue.Equals(expectedValue));
        }

        /// <summary>
        /// Checking the correct list of buttons.
        /// </summary>
        private void UpdateToggleButtonState()
        {
            // The four alignment buttons test the same property against different values, so at
            // most one of them ends up checked.
            UpdateItemCheckedState(_btnBold, TextElement.FontWeightProperty, FontWeights.Bold);
            UpdateItemCheckedState(_btnItalic, TextElement.FontStyleProperty, FontStyles.Italic);
            UpdateItemCheckedState(_btnUnderline, Inline.TextDecorationsProperty, TextDecorations.Underline);
            UpdateItemCheckedState(_btnAlignLeft, Block.TextAlignmentProperty, TextAlignment.Left);
            UpdateItemCheckedState(_btnAlignCenter, Block.TextAlignmentProperty, TextAlignment.Center);
            UpdateItemCheckedState(_btnAlignRight, Block.TextAlignmentProperty, TextAlignment.Right);
            UpdateItemCheckedState(_btnAlignJustify, Block.TextAlignmentProperty, TextAlignment.Justify);
        }
        #endregion

        #region Setting Selected List Type
        /// <summary>
        /// Selects the checked list type if bullets or numbered.
        /// </summary>
        private void UpdateSelectionListType()
        {
            // Paragraph is null when a position does not lie inside a Paragraph, which is checked
            // before the casts below.
            Paragraph startParagraph = Workspace.Selection.Start.Paragraph;
            Paragraph endParagraph = Workspace.Selection.End.Paragraph;
            
            // Both ends must sit in list items of the same List. A marker other than Disc or
            // Decimal leaves both buttons as they were.
            if (startParagraph != null && endParagraph != null && startParagraph.Parent is ListItem && 
                endParagraph.Parent is ListItem && ((ListItem)startParagraph.Parent).List == 
                ((ListItem)endParagraph.Parent).List)
            {
                TextMarkerStyle markerStyle = ((ListItem)startParagraph.Parent).List.MarkerStyle;
                if (markerStyle == TextMarkerStyle.Disc)
                {
                    _btnBullets.IsChecked = true;
                }
                else if (markerStyle == TextMarkerStyle.Decimal)
                {
                    _btnNumbers.IsChecked = true;
                }
            }
            else
            {
                _btnBullets.IsChecked = false;
                _btnNumbers.IsChecked = false;
            }
        }
        #endregion

        #region Setting Current Font Family
        /// <summary>
        /// Displays the currently selected font in the buttons font family.
        /// </summary>
        private void UpdateSelectedFontFamily()
        {
            object value = Workspace.Selection.GetPropertyValue(TextElement.FontFamilyProperty);
            // Mixed fonts give UnsetValue; the combo is then left showing its previous font rather
            // than cleared.
            FontFamily fontFamily = value == DependencyProperty.UnsetValue ? null : (FontFamily)value;
            if (fontFamily != null)
            {
                _fontFamily.SelectedItem = fontFamily;
            }
        }
        #endregion

        #region Setting Current Font Size
        /// <summary>
        /// Displays the currently selected font size in the buttons font size.
        /// </summary>
        private void UpdateSelectedFontSize()
        {
            object value = Workspace.Selection.GetPropertyValue(TextElement.FontSizeProperty);
            // Unlike the font family, mixed sizes clear the combo by passing null.
            _fontSize.SelectedValue = value == DependencyProperty.UnsetValue ? null : value;
        }
        #endregion

        #region Update Visual State & Event
        /// <summary>
        /// Refreshes every toolbar indicator from the current selection; Workspace_SelectionChanged
        /// calls it on each selection change.
        /// </summary>
        private void UpdateVisualState()
        {
            UpdateToggleButtonState();
            UpdateSelectionListType();
            UpdateSelectedFontFamily();
            UpdateSelectedFontSize();
        }

        private void Workspace_SelectionChanged(object sender, RoutedEventArgs e)
        {
            UpdateVisualState();
        }
        #endregion

        #region font color
        /// <summary>
        /// Shows a Windows Forms color dialog and copies its A, R, G and B channels into a WPF
        /// Color. That color is applied as a SolidColorBrush foreground to the selection, and
        /// cancelling does nothing.
        /// </summary>
        private void fontcolor(RichTextBox rc)
        {
            System.Windows.Forms.ColorDialog colorPick = new System.Windows.Forms.ColorDialog();
            if (colorPick.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                System.Windows.Media.Color selectedColor = System.Windows.Media.Color.FromArgb(colorPick.Color.A,colorPick.Color.R, colorPick.Color.G, colorPick.Color.B);

                TextRange selection = new TextRange(rc.Selection.Start, rc.Selection.End);
                selection.ApplyPropertyValue(FlowDocument.ForegroundProperty,new System.Windows.Media.SolidColorBrush(selectedColor));
            }
        }

        private void btn_Font_Click(object sender, RoutedEventArgs e)
        {
            fontcolor(Workspace);
        }
        #endregion

        #region insert img
        /// <summary>
        /// Lets the user pick an image file and places it at the caret at a fixed 250 by 200 size.
        /// Stretch.Fill ignores the aspect ratio, so a 1000 by 500 picture is squeezed to 250 by
        /// 200. The Win32 dialog returns bool?, and Value is false on cancel.
        /// </summary>
        public void selectImg(System.Windows.Controls.RichTextBox rc)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Filter = "Image files (*.jpg, *.jpeg,*.gif, *.png) | *.jpg; *.jpeg; *.gif; *.png";
            if (openFileDialog.ShowDialog().Value)
            {
                Uri fileUri = new Uri(openFileDialog.FileName, UriKind.Absolute);
                BitmapImage bmImage = new BitmapImage(fileUri);
                System.Windows.Controls.Image image = new System.Windows.Controls.Image()
                {
                    Stretch = Stretch.Fill,
                    Width = 250,
                    Height = 200,
                    Source = bmImage
                };
                // Moves forward to the nearest valid insertion position so the container can be
                // placed there.
                TextPointer caretPosition = rc.CaretPosition.GetInsertionPosition(LogicalDirection.Forward);
                // This InlineUIContainer constructor inserts the container at caretPosition
                // itself, so no further Add is needed.
                InlineUIContainer container = new InlineUIContainer(image, caretPosition);
            }
        }

        private void btn_importimg_Click(object sender, RoutedEventArgs e)
        {
            selectImg(Workspace);
        }
        #endregion

        /// <summary>
        /// Opens a PackageManager window with an empty string argument, without blocking this
        /// window.
        /// </summary>
        private void btn_OpenPackageManager_Click(object sender, RoutedEventArgs e)
        {
            new PackageManager("").Show();
        }

        private void btn_OpenConverter_Click(object sender, RoutedEventArgs e)
        {
            // Converter.exe is looked up next to the executable via startupPath.
            if (File.Exists(startupPath + "Converter.exe"))
            {
                System.Diagnostics.Process.Start(startupPath + "Converter.exe");
            }
            else
            {
                MessageBox.Show("Converter.exe was moved, renamed or deleted!\r\nPlease rerun the Encrypted Notepad setup or download the Converter seperatly from our website.", "Converter Failure - File not Found", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btn_OpenHelp_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Sorry, but this feature is currently unavailable.\r\nPlease check out https://notepad-vendor.example/portfolio/encrypted-notepad-and-package-manager.html for additional information!", "Help");
        }

        /// <summary>
        /// Clearing path forces btn_SaveDoc_Click into its dialog branch. If that dialog is
        /// cancelled, path stays empty, so the next plain save asks again.
        /// </summary>
        private void btn_SaveAsDoc_Click(object sender, RoutedEventArgs e)
        {
            path = string.Empty;
            btn_SaveDoc_Click(sender, e);
        }

        #region Save rtf doc & encrypted rtf doc

        /// <summary>
        /// With a bound path, writes it in place, encrypting when the name ends in "enc". Without
        /// one, it decides on encryption before the dialog opens: it encrypts if the
        /// default-password option is on or tbPsw is non-empty, and then offers only *.enc.
        /// Otherwise it may first ask the user to confirm an unencrypted save. After a successful
        /// write the chosen name becomes path and is recorded in the recent-files list.
        /// </summary>
        private void btn_SaveDoc_Click(object sender, RoutedEventArgs e)
        {
            bool IsEnc = false;
            // For example, "C:\notes\a.enc" is encrypted in place, "C:\notes\a.rtf" is written as
            // plain RTF, and an empty path opens the save dialog.
            if (!string.IsNullOrWhiteSpace(path))
            {
                if (!path.EndsWith("enc"))
                {
                    TextRange range = new TextRange(Workspace.Document.ContentStart, Workspace.Document.ContentEnd);
                    try
                    {
                        // FileMode.Create truncates an existing file, so the old content is fully
                        // replaced.
                        using (FileStream fStream = new FileStream(path, FileMode.Create))
                            range.Save(fStream, DataFormats.Rtf);
                    }
                    catch (Exception ex) { MessageBox.Show("Failed to save the file!\r\n" + ex.Message, "ERROR", MessageBoxButton.OK, MessageBoxImage.Error); return; }
                }
                else
                {
                    TextRange range = new TextRange(Workspace.Document.ContentStart, Workspace.Document.ContentEnd);
                    MemoryStream mStream = new MemoryStream();
                    // The RTF is first serialized into memory so the whole byte array can be
                    // encrypted in one call.
                    range.Save(mStream, DataFormats.Rtf);

                    byte[] bytes = null;

                    try
                    {
                        AES256CBC_Hashed aes = new AES256CBC_Hashed();
                        // Uses whatever tbPsw holds; for a file opened from ".enc" that is the
                        // password entered when it was opened.
                        bytes = aes.EncryptByte(mStream.ToArray(), tbPsw.Password);
                    }
                    catch { MessageBox.Show("Failed to encrypt the data!", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error); return; }
                    
                    // The file is written only after encryption succeeded, so a failure in
                    // EncryptByte returns before the old file is touched.
                    try { File.WriteAllBytes(path, bytes); }
                    catch (Exception ex) { MessageBox.Show("Failed to save the file!\r\n" + ex.Message, "ERROR", MessageBoxButton.OK, MessageBoxImage.Error); return; }
                    mStream.Close();
                }
            }
            else
            {

                SaveFileDialog saveAs = new SaveFileDialog();
                saveAs.FileName = "unknown.doc";
                saveAs.Filter = "Document files (*.doc, *.rtf)|*.doc;*.rtf";
                // For example, an empty password box with the default-password option off leads to
                // the plain branch, with the warning shown only if cbWarnUnenc is checked.
                if (cbUseDefPsw.IsChecked == true ||!string.IsNullOrWhiteSpace(tbPsw.Password))
                {
                    IsEnc = true;
                    saveAs.FileName = "unknown.enc";
                    saveAs.Filter = "Encrypted document files (*.enc)|*.enc";
                    // The default password is fetched only when the box is empty, so a typed
                    // password takes precedence.
                    if(cbUseDefPsw.IsChecked == true && string.IsNullOrWhiteSpace(tbPsw.Password))
                    {
                        // LoadDefaultPsw fills tbPsw on success, which the encryption below then
                        // uses; failure aborts the save before any dialog.
                        if(!LoadDefaultPsw())
                        {
                            MessageBox.Show("Failed to load default password!\r\nPlease specify the password.", "Secrurity Warning", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }
                }
                else if(cbWarnUnenc.IsChecked == true)
                {
                    MessageBoxResult ques = MessageBox.Show("You are going to saving this file unencrypted!", "Security Warning", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                    if (ques == MessageBoxResult.Cancel) return;
                }
                // IsEnc was fixed before this dialog, so the chosen file is encrypted or not
                // according to that earlier decision.
                if (saveAs.ShowDialog() == true)
                {
                    if (!IsEnc)
                    {
                        TextRange range = new TextRange(Workspace.Document.ContentStart, Workspace.Document.ContentEnd);
                        try
                        {
                            using (FileStream fStream = new FileStream(saveAs.FileName, FileMode.Create))
                                range.Save(fStream, DataFormats.Rtf);
                        }
                        catch (Exception ex) { MessageBox.Show("Failed to save the file!\r\n" + ex.Message, "ERROR", MessageBoxButton.OK, MessageBoxImage.Error); return; }
                    }
                    else
                    {
                        TextRange range = new TextRange(Workspace.Document.ContentStart, Workspace.Document.ContentEnd);
                        MemoryStream mStream = new MemoryStream();
                        range.Save(mStream, DataFormats.Rtf);

                        byte[] bytes = null;

                        try
                        {
                            AES256CBC_Hashed aes = new AES256CBC_Hashed();
                            bytes = aes.EncryptByte(mStream.ToArray(), tbPsw.Password);
                        }
                        catch { MessageBox.Show("Failed to encrypt the data!", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error); return; }

                        try { File.WriteAllBytes(saveAs.FileName, bytes); }
                        catch (Exception ex) { MessageBox.Show("Failed to save the file!\r\n" + ex.Message, "ERROR", MessageBoxButton.OK, MessageBoxImage.Error); return; }
                        mStream.Close();
                    }
                    // Reached only after a successful write, since every failure above returns;
                    // later saves then go to this file.
                    path = saveAs.FileName;
                    try
                    {
                        // The new name is put in front of the existing list. The file is read
                        // before it is opened for writing; if it does not exist, ReadAllText
                        // throws and nothing is recorded.
                        string content = path + Environment.NewLine + File.ReadAllText(startupPath + ".lastfiles.enf");

                        using (FileStream fs = new FileStream(startupPath + ".lastfiles.enf", FileMode.Open))
                        using (TextWriter tw = new StreamWriter(fs))
                        {
                            tw.Write(content);
                            tw.Flush();
                            // FileMode.Open does not truncate, so the length is cut at the written
                            // position to drop any leftover bytes from longer old content.
                            fs.SetLength(fs.Position);
                        }
                    }
                    catch
                    {
                        //Nothing. It is only to watch the last opened files...
                    }
                }
            }
        }
        #endregion

        #region Open doc
        /// <summary>
        /// Offers to save first when the document holds content, then opens a chosen doc, rtf or
        /// enc file the same way the constructor does. Afterwards it moves or adds the name at the
        /// front of the recent-files list.
        /// </summary>
        private void btn_OpenDoc_Click(object sender, RoutedEventArgs e)
        {
            TextPointer textPointerStart = Workspace.Document.ContentStart;
            TextPointer textPointerEnd = Workspace.Document.ContentEnd;
            // The offset counts symbols including element boundaries, so even an empty document
            // has a few; more than 5 is taken as content worth saving.
            int offsetToPosition = textPointerStart.GetOffsetToPosition(textPointerEnd);
            if (offsetToPosition > 5)
            {
                MessageBoxResult ques = MessageBox.Show("Do you want to save the changes before opening a new file?", "Warning", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (ques == MessageBoxResult.Yes) btn_SaveDoc_Click(sender, e);
                else if (ques == MessageBoxResult.Cancel) return; 
            }

            OpenFileDialog openAs = new OpenFileDialog();
            openAs.Filter = "Document files (*.doc, *.rtf)|*.doc;*.rtf|Encrypted document files (*.enc)|*.enc";
            if (openAs.ShowDialog() == true)
            {
                if (openAs.FileName.EndsWith("doc") || openAs.FileName.EndsWith("rtf"))
                {
                    try
                    {
                        TextRange range = new TextRange(Workspace.Document.ContentStart, Workspace.Document.ContentEnd);
                        using (FileStream fStream = new FileStream(openAs.FileName, FileMode.Open))
                            range.Load(fStream, DataFormats.Rtf);
                        path = openAs.FileName;
                        // The password is cleared so a later Save As of this plain document does
                        // not encrypt with an old password.
                        tbPsw.Password = string.Empty;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Failed to open the file!\r\n" + ex.Message, "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
                else if (openAs.FileName.EndsWith("enc"))
                {
                    PasswordDialog _passwordBox = new PasswordDialog(openAs.FileName, 0);
                    bool? result = _passwordBox.ShowDialog();
                    if (result == true)
                    {
                        byte[] data = null;
                        try
                        {
                            AES256CBC_Hashed aes = new AES256CBC_Hashed();
                            data = aes.ReadEncryptedFileReturnDecrypted(openAs.FileName, _passwordBox.Answer);
                        }
                        catch
                        {
                            MessageBox.Show("Failed to open the file!\r\n\r\nPlease make sure that\r\n1. You entered the correct password.\r\n2. The file was created with Encrypted Notepad 1.2 or newer (otherwise use the converter).\r\n3. The file is a encrypted RTF-file (ending .enc)", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                        // If the decrypted data is not readable RTF, path and tbPsw keep their
                        // previous values.
                        try
                        {
                            TextRange range = new TextRange(Workspace.Document.ContentStart, Workspace.Document.ContentEnd);
                            MemoryStream stream = new MemoryStream(data);
                            range.Load(stream, DataFormats.Rtf);
                            stream.Close();
                            path = openAs.FileName;
                            tbPsw.Password = _passwordBox.Answer;
                        }
                        catch
                        {
                            MessageBox.Show("Failed to display data!", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    else
                    {
                        MessageBox.Show("Unable to open encrypted file without password!", "Warning", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                // Runs after a successful load, and also after a cancelled password dialog or an
                // RTF display failure, because only the other failures return early.
                try
                {
                    string content = File.ReadAllText(startupPath + ".lastfiles.enf");
                    // Contains is a substring test. On a hit, the list is rebuilt with the name
                    // moved to the front; for example, "C:\b.rtf" then "C:\a.enc" becomes
                    // "C:\a.enc" then "C:\b.rtf" when C:\a.enc is opened.
                    if (content.Contains(openAs.FileName))
                    {
                        // "\r\n" is listed first so a CRLF pair is consumed as one separator
                        // rather than split into an empty entry; None keeps any remaining empty
                        // lines.
                        List<string> list = content.Split(new string[] { "\r\n", Environment.NewLine, "\r", "\n" }, StringSplitOptions.None).ToList();
                        // Remove drops only the first exact match before the name is reinserted at
                        // index 0.
                        list.Remove(openAs.FileName);
                        list.Insert(0, openAs.FileName);

                        using (FileStream fs = new FileStream(startupPath + ".lastfiles.enf", FileMode.Open))
                        using (TextWriter tw = new StreamWriter(fs))
                        {
                            tw.Write(string.Join(Environment.NewLine, list.ToArray()));
                            tw.Flush();
                            fs.SetLength(fs.Position);
                        }
                    }
                    else
                    {
                        content = openAs.FileName + Environment.NewLine + content;
                        using (FileStream fs = new FileStream(startupPath + ".lastfiles.enf", FileMode.Open))
                        using (TextWriter tw = new StreamWriter(fs))
                        {
                            tw.Write(content);
                            tw.Flush();
                            fs.SetLength(fs.Position);
                        }
                    }
                }
                catch(Exception ex)
                {
                    // Failures here only go to the console; the document has already been opened.
                    Console.WriteLine("\r\nEXCEPTION\r\n" + ex.Message + "\r\n" + ex + "\r\n");
                    //Nothing. It is only to watch the last opened files...
                }
            }
        }
        #endregion

        /// <summary>
        /// Asks for the default password through mode 2 with the current path. On confirmation it
        /// puts the answer into tbPsw and returns true; on cancel it returns false and tbPsw is
        /// unchanged.
        /// </summary>
        private bool LoadDefaultPsw()
        {
            PasswordDialog _passwordDialog = new PasswordDialog(path, 2);

            bool? result = _passwordDialog.ShowDialog();
            if (result == true)
            {
                tbPsw.Password = _passwordDialog.Answer;
                return true;
            }
            else return false;
        }

        private void btn_SetDefaultPsw_Click(object sender, RoutedEventArgs e)
        {
            // Mode 1 with an empty path; the dialog result is not used here.
            new PasswordDialog("", 1).ShowDialog();
        }

        /// <summary>
        /// Starts the default handler for a web page; any failure to launch is ignored.
        /// </summary>
        private void Label_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start("https://icons8.de/icons");
            }
            catch { }
        }

        #region Config
        /// <summary>
        /// Writes both checkbox states back to configuration.enf as lowercase "true" or "false",
        /// which LoadConfig reads. The file is loaded and saved whole, so the other nodes in it are
        /// preserved.
        /// </summary>
        private void encConfig_Changed(object sender, RoutedEventArgs e)
        {
            bool warnUnenc = (bool)cbWarnUnenc.IsChecked;
            bool useDefPsw = (bool)cbUseDefPsw.IsChecked;

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(startupPath + "configuration.enf");

                // SelectSingleNode returns null for a missing node, so the assignment throws and
                // the catch reports it without saving.
                doc.SelectSingleNode("xml/encryption/warnUnenc").InnerText = warnUnenc.ToString().ToLower();
                doc.SelectSingleNode("xml/encryption/useDefPsw").InnerText = useDefPsw.ToString().ToLower();

                doc.Save(startupPath + "configuration.enf");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to save the configuration: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion
        #endregion
    }
}
