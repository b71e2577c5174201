/*
 * Edits a Guid field that refers to a stored document. It shows the document's file name in a
 * disabled text box, next to Select, Clear, View and Rename buttons. The field's value is the ID
 * of _document. UpdateValue loads that document through Host.GetDocument, and RetrieveValue hands
 * back its ID. Select reads a local file, computes its CRC, passes it through
 * DocumentConfirm.CheckDocument with Host.FindDocument as the lookup, and saves it through the
 * host when asked. CreateEditor assigns Editor, so it has to run before any handler or UpdateValue
 * touches the text box.
 */
using ObmeLor.Core;
using ObmeLor.Wpf;
using System;
using System.IO;
using System.Net.WebSockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObmeLor.WPF;
using Microsoft.Win32;

namespace ObmeLor.DynamicGrid;

public class DocumentEditorControl : DynamicEditorControl<Guid, BaseDocumentEditor>
{
    /// <summary>
    /// Copied from the editor definition's FileMask in Configure and used as the open-file dialog's
    /// filter.
    /// </summary>
    public string? Filter { get; set; }

    public override void Configure()
    {
        var definition = EditorDefinition;
        if (definition == null)
            return;

        Filter = definition.FileMask;
    }

    /// <summary>
    /// The text box is disabled and only displays the name. Every change goes through the buttons.
    /// </summary>
    private TextBox Editor = null!;

    protected override FrameworkElement CreateEditor()
    {
        var result = new Grid();
        result.VerticalAlignment = VerticalAlignment.Stretch;
        result.HorizontalAlignment = HorizontalAlignment.Stretch;

        // The text box takes the remaining width, and four fixed-width columns hold the buttons.
        result.AddColumn(GridUnitType.Star, 1);
        result.AddColumn(50);
        result.AddColumn(50);
        result.AddColumn(50);
        result.AddColumn(60);

        Editor = new TextBox()
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 0),
            IsEnabled = false
        };
        result.AddChild(Editor, 0, 0, 1, 1);

        var selectButton = new Button()
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(5, 1, 0, 1),
            Content = "Select",
            Focusable = false
        };
        result.AddChild(selectButton, 0, 1, 1, 1);
        selectButton.Click += Select_Click;

        var clearButton = new Button()
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(5, 1, 0, 1),
            Content = "Clear",
            Focusable = false
        };
        result.AddChild(clearButton, 0, 2, 1, 1);
        clearButton.Click += Clear_Click;

        var viewButton = new Button()
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(5, 1, 0, 1),
            Content = "View",
            Focusable = false
        };
        result.AddChild(viewButton, 0, 3, 1, 1);
        viewButton.Click += View_Click;

        var renameButton = new Button()
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(5, 1, 0, 1),
            Content = "Rename",
            Focusable = false
        };
        result.AddChild(renameButton, 0, 4, 1, 1);
        renameButton.Click += Rename_Click;



        return result;
    }

    /// <summary>
    /// The rename is saved straight through the host. CheckChanged is not called because the
    /// field's value, the document ID, does not change.
    /// </summary>
    private void Rename_Click(object sender, RoutedEventArgs e)
    {
        var text = _document.FileName;
        if (Wpf.Editors.TextEdit.Execute("Enter filename:", ref text))
        {
            _document.FileName = text;
            Editor.Text = _document.FileName;
            Host.SaveDocument(_document);
        }
    }

    /// <summary>
    /// Never null. A fresh Document means nothing is attached, and View_Click treats its empty ID
    /// as no selection.
    /// </summary>
    private Document _document = new Document();

    private void Select_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = Filter };

        if (dialog.ShowDialog() == true)
        {
            byte[]? data = null;

            // The name is lowercased, so the duplicate lookup and the saved document both use the
            // lowercase form. The timestamp is the file's last write time.
            String name = System.IO.Path.GetFileName(dialog.FileName).ToLower();
            DateTime modified = new FileInfo(dialog.FileName).LastWriteTime;

            using (new WaitCursor())
            {
                data = File.ReadAllBytes(dialog.FileName);
            }
            var crc = CoreUtils.CalculateCRC(data);

            var newDocument = new Document()
            {
                FileName = name,
                TimeStamp = modified,
                Data = data,
                CRC = crc
            };

            // A null result means the user cancelled. _document then stays as it was, but the
            // lines below still refresh the text and call CheckChanged.
            Document? document = DocumentConfirm.CheckDocument(newDocument, Host.FindDocument, out var shouldSave);
            if (document != null)
            {
                _document = document;
                if (shouldSave)
                {
                    using (new WaitCursor())
                    {
                        Host.SaveDocument(document);
                    }
                }

            }

            Editor.Text = _document.FileName;
            // The name is recorded under the key "FileName" next to the ID, so it travels with the
            // value.
            OtherValues["FileName"] = _document.FileName;
            CheckChanged();
        }
    }

    private void View_Click(object sender, RoutedEventArgs e)
    {
        if (_document.ID == Guid.Empty)
        {
            MessageWindow.ShowMessage("Please select a document first!", "No document selected");
            return;
        }

        var ext = System.IO.Path.GetExtension(_document.FileName);
        // GetTempFileName supplies a unique path. Swapping its extension for the document's one
        // lets the shell open the file with the application registered for that type.
        var tempName = System.IO.Path.GetTempFileName();
        var path = System.IO.Path.ChangeExtension(tempName, ext);

        File.WriteAllBytes(path, _document.Data);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            Verb = "open",
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal,
            FileName = path,
            UseShellExecute = true
        });
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // Only the local reference is dropped. The stored document is not deleted, and
        // RetrieveValue now returns the empty ID.
        _document = new Document();
        Editor.Text = "";
        CheckChanged();
    }

    public override int DesiredHeight()
    {
        return 25;
    }

    public override int DesiredWidth()
    {
        return Int32.MaxValue;
    }

    protected override Guid RetrieveValue()
    {
        return _document.ID;
    }

    protected override void UpdateValue(Guid value)
    {
        // An empty Guid resets _document to an empty document, so no name is shown and an empty ID
        // is returned. An unknown Guid becomes an empty document.
        if (value != Guid.Empty)
        {
            // If the host finds no document for the ID, an empty document takes its place, so
            // _document never becomes null.
            _document = Host.GetDocument(value) ?? new Document();
        }
        else
        {
            _document = new Document();
        }

        Editor.Text = _document.FileName;
    }

    public override void SetFocus()
    {
        Editor.Focus();
    }

    public override void SetColor(Color color)
    {
        Editor.Background = new SolidColorBrush(color);
    }
}
