/*
 * Lets the user pick one document-set folder of a job in a modal window. The Job property passes
 * straight through to the Folders control's Master, which is refreshed when the window loads. Each
 * selection change stores the folder ID and enables OK only for a non-empty ID. OK with no folder
 * shows a prompt and keeps the dialog open. Callers should read SelectedFolder after a true
 * DialogResult, because Cancel resets it to Guid.Empty.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for JobDocumentSetFolderSelectionDialog.xaml
    /// </summary>
    public partial class JobDocumentSetFolderSelectionDialog : Window
    {
        public Job Job
        {
            get => Folders.Master;
            set => Folders.Master = value;
        }

        public Guid SelectedFolder { get; set; } = Guid.Empty;
        
        public JobDocumentSetFolderSelectionDialog(Job job)
        {
            InitializeComponent();
            
            // The control's options are cleared before the job is assigned.
            Folders.Options.Clear();
            
            Job = job;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            // Resets the selection so a caller reading SelectedFolder after Cancel gets
            // Guid.Empty.
            SelectedFolder = Guid.Empty;
            Close();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedFolder == Guid.Empty)
            {
                MessageWindow.ShowMessage("Please select a folder.", "Select a folder");
                return;
            }
            DialogResult = true;
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Folders.Refresh(true, true);
        }

        private void Folders_OnSelectItem(CoreTreeNode<Guid> node)
        {
            SelectedFolder = node.ID;
            OKButton.IsEnabled = SelectedFolder != Guid.Empty;
        }

        private void Folders_OnSelectItem(object? sender, DynamicGridSelectionEventArgs e)
        {
            var folder = e.Rows?.FirstOrDefault();
            // Uses only the first selected row, and no selection gives Guid.Empty.
            SelectedFolder = folder?.Get<JobDocumentSetFolder, Guid>(x => x.ID) ?? Guid.Empty;
            OKButton.IsEnabled = SelectedFolder != Guid.Empty;
        }
    }
}
