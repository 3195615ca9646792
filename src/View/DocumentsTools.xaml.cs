/*
 * Previews Word documents as plain paragraphs in a dialog. Used on its own, the button opens a
 * file picker and previews the chosen file. After LoadFile, the button confirms and closes with
 * DialogResult true, and a second button opens the loaded file outside the app.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using Novacode;
using File = System.IO.File;
using Paragraph = System.Windows.Documents.Paragraph;
using Run = System.Windows.Documents.Run;

namespace Quaratra.View
{
    /// <summary>
    ///     Interaction logic for DocumentsTools.xaml
    /// </summary>
    public partial class DocumentsTools : Window
    {
        /// <summary>
        /// Path set by LoadFile and used by OpeninWord_Click. It is null until LoadFile is called.
        /// </summary>
        private string _fileName;

        public DocumentsTools()
        {
            InitializeComponent();
        }

        private void OpenButtonClick(object sender, RoutedEventArgs e)
        {
            // Compares the button content with the caption LoadFile sets; this is how the two
            // modes are told apart.
            if (OpenButton.Content.Equals("Ok"))
            {
                DialogResult = true;
                Close();
                return;
            }
            var fileDialog = new OpenFileDialog();
            var result = fileDialog.ShowDialog();
            if (result == true)
            {
                using (var document = DocX.Load(fileDialog.FileName))
                {
                    // Page size is copied, but each paragraph becomes one plain Run holding its
                    // text and alignment, so character formatting is not carried over.
                    var flowDocument = new FlowDocument() {PageWidth = document.PageWidth, PageHeight = document.PageHeight};
                    foreach (var para in document.Paragraphs)
                    {
                        var paragraph = new Paragraph(new Run(para.Text)) {TextAlignment = para.Alignment}; 
                        flowDocument.Blocks.Add(paragraph);
                    }
                    RichTextBox.Document = flowDocument;
                }
            }
        }

        public void LoadFile(string fileName)
        {
            _fileName = fileName;
            OpeninWord.IsEnabled = true;
            // The mode switch and button enabling happen before the existence check, so a missing
            // file still gives Ok mode with an unchanged preview.
            OpenButton.Content = "Ok";
            if (!File.Exists(fileName))
            {
                return;
            }
            using (var document = DocX.Load(fileName))
            {
                var flowDocument = new FlowDocument() {PageWidth = document.PageWidth, PageHeight = document.PageHeight};
                foreach (var para in document.Paragraphs)
                {
                    var paragraph = new Paragraph(new Run(para.Text)) { TextAlignment = para.Alignment };
                    flowDocument.Blocks.Add(paragraph);
                }
                RichTextBox.Document = flowDocument;
            }
        }

        private void OpeninWord_Click(object sender, RoutedEventArgs e)
        {
            // Hands the stored path to Process.Start, which opens the file in the application the
            // system associates with it.
            Process.Start(_fileName);
        }
    }
}
