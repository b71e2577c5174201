/*
 * Resolves a file-name clash when a document is attached to a record, and shows the dialog that
 * asks the user how to settle it. The static CheckDocument looks the incoming document up by file
 * name through the supplied callback. If nothing is found, it returns the new document to be
 * saved. If the stored copy has no timestamp or a matching one, and the same CRC, it returns the
 * stored copy. Otherwise it fills the dialog's properties and shows it modally. Window_Loaded
 * copies those properties into the labels, and each button handler sets Result and DialogResult
 * before closing.
 */
using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.WPF;

using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

using Button = System.Windows.Controls.Button;
using Image = System.Windows.Controls.Image;
using Label = System.Windows.Controls.Label;
using Window = System.Windows.Window;

#nullable enable

namespace ObmeLor.DynamicGrid;

public partial class DocumentConfirm : ThemableWindow
{
    public DocumentConfirm()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The name of the file that we're checking for
    /// </summary>
    public string FileName { get; set; } = null!;

    /// <summary>
    /// The Time Stamp of the file we came in with
    /// </summary>
    public DateTime LocalTimeStamp { get; set; }

    /// <summary>
    /// The Time Stamp of the file attached already to the Record
    /// </summary>
    public DateTime RemoteTimeStamp { get; set; }

    /// <summary>
    /// The size of the local document
    /// </summary>
    public int LocalSize { get; set; }

    /// <summary>
    /// The size of the remote document
    /// </summary>
    public int RemoteSize { get; set; }

    /// <summary>
    /// The result of the operation (Replace, Use Existing, Make Copy)
    /// </summary>
    public DocumentAction Result { get; set; }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Set all the fields
        Header.Content =
            $"A file named [{FileName}] already exists on the server!";

        // Both timestamps use the same day-month-year pattern so the two rows can be compared by
        // eye.
        NewTimeStamp.Content = $"{LocalTimeStamp:dd MMM yy HH:mm:ss}";
        OldTimeStamp.Content = $"{RemoteTimeStamp:dd MMM yy HH:mm:ss}";

        OldSize.Content = $"{RemoteSize:n0}";
        NewSize.Content = $"{LocalSize:n0}";

        // This is the default choice when the window opens. CheckDocument reads Result only when
        // ShowDialog returns true, so cancelling or closing the window ignores it.
        Result = DocumentAction.MakeCopy;
    }

    private void ReplaceButton_Click(object sender, RoutedEventArgs e)
    {
        Result = DocumentAction.Replace;
        // ShowDialog must return true for CheckDocument to act on Result.
        DialogResult = true;
        Close();
    }

    private void ExistingButton_Click(object sender, RoutedEventArgs e)
    {
        Result = DocumentAction.UseExisting;
        DialogResult = true;
        Close();
    }

    private void MakeCopyButton_Click(object sender, RoutedEventArgs e)
    {
        Result = DocumentAction.MakeCopy;
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // A false result makes CheckDocument return null with shouldSave false, so the caller
        // keeps what it had.
        DialogResult = false;
        Close();
    }

    public static Document? CheckDocument(Document newDocument, Func<string, Document?>? findDocument,
        out bool shouldSave)
    {
        Document? oldDocument;

        using (new WaitCursor())
        {
            // With no lookup callback, oldDocument stays null and the incoming file is treated as
            // new.
            oldDocument = findDocument?.Invoke(newDocument.FileName);
        }

        if (oldDocument != null)
        {
            // The document is there. Compare the timestamp and the CRC.
            if (oldDocument.TimeStamp == DateTime.MinValue ||
                oldDocument.TimeStamp.ToString("yyyy-MM-ddThh:mm.ss.fff").Equals(
                    newDocument.TimeStamp.ToString("yyyy-MM-ddThh:mm.ss.fff")))
            {
                // The timestamps are compared as formatted text rather than as DateTime values, so
                // differences below a millisecond are ignored.
                if (oldDocument.CRC.Equals(newDocument.CRC))
                {
                    // A MinValue timestamp on the stored copy means it was never set. Same content
                    // adopts the incoming timestamp and asks the caller to save.
                    if (oldDocument.TimeStamp == DateTime.MinValue)
                    {
                        oldDocument.TimeStamp = newDocument.TimeStamp;
                        shouldSave = true;
                    }
                    else
                    {
                        shouldSave = false;
                    }

                    // This *is* the same document
                    return oldDocument;
                }
            }

            // Reached when the timestamps differ, or when they match but the CRCs differ.
            DocumentConfirm confirm = new DocumentConfirm { FileName = newDocument.FileName };
            // The sizes shown are the byte lengths of each document's Data.
            confirm.LocalSize = newDocument.Data.Length;
            confirm.RemoteSize = oldDocument.Data.Length;

            confirm.LocalTimeStamp = newDocument.TimeStamp;
            confirm.RemoteTimeStamp = oldDocument.TimeStamp;

            if (confirm.ShowDialog() == true)
            {
                if (confirm.Result == DocumentAction.Replace)
                {
                    // The existing document object is overwritten in place, so its other
                    // properties, such as its ID, stay as they were.
                    oldDocument.Data = newDocument.Data;
                    oldDocument.TimeStamp = newDocument.TimeStamp;
                    oldDocument.CRC = newDocument.CRC;
                    shouldSave = true;
                    return oldDocument;
                }
                else if (confirm.Result == DocumentAction.UseExisting)
                {
                    shouldSave = false;
                    return oldDocument;

                }
                else if (confirm.Result == DocumentAction.MakeCopy)
                {
                    using (new WaitCursor())
                    {
                        string ext = System.IO.Path.GetExtension(newDocument.FileName);
                        string name = System.IO.Path.GetFileNameWithoutExtension(newDocument.FileName);

                        // Find all the "name (?)" files
                        Int32 fileNo = 0;

                        // Starting from the known clash guarantees at least one pass. For example,
                        // with "report.pdf" and "report (1).pdf" both stored, the loop tries (1),
                        // then settles on "report (2).pdf". The renamed newDocument is what gets
                        // returned.
                        Document? other = oldDocument;
                        while (other != null)
                        {
                            fileNo += 1;
                            newDocument.FileName = $"{name} ({fileNo}){ext}";
                            other = findDocument?.Invoke(newDocument.FileName);
                        }
                    }

                    shouldSave = true;

                    return newDocument;
                }
            }
        }
        else
        {
            shouldSave = true;
            return newDocument;
        }
        // Reached on cancel, on closing the window, or on any Result other than the three handled
        // ones.
        shouldSave = false;
        return null;
    }
}
