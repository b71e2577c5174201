/*
 * Edits a list of note strings as one wrapped text box with a plus button overlaid in its
 * bottom-right corner. UpdateValue picks the mode. When notes exist and the definition is not
 * AlwaysEnabled, the box is read-only and grey, and new notes are appended only through a
 * NotePopup dialog. Otherwise the box is editable and the button is hidden. _value holds the
 * notes, History shows them joined by NotesEditor.FormatNotes, and RetrieveValue turns the box
 * back into an array. CreateEditor must run before any other member, since the others use the
 * controls it builds.
 */
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.WPF;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObmeLor.DynamicGrid;

public class NotesEditorControl : DynamicEditorControl<String[], NotesEditor>
{

    private Button Button;
    private Grid Grid;
    private TextBox History;
    private TextBoxDecorator Scroll;

    /// <summary>
    /// Colour kept from SetColor so that UpdateValue can reapply it whenever the box becomes
    /// editable; a read-only box is always painted Gainsboro instead.
    /// </summary>
    private Color BGColor = Colors.Gainsboro;
    
    /// <summary>
    /// Current notes, one entry per note. UpdateValue sets this to null when given no notes or a
    /// single blank one, so code here checks null and empty alike.
    /// </summary>
    private String[] _value = Array.Empty<String>();

    public override Int32 DesiredHeight() => Int32.MaxValue;

    public override Int32 DesiredWidth() => Int32.MaxValue;

    public override void SetColor(Color color)
    {
        BGColor = color;
        // A read-only box keeps its grey background, and the colour waits in BGColor until
        // UpdateValue makes the box editable.
        if (!History.IsReadOnly)
        {
            History.Background = new SolidColorBrush(color);
        }
    }

    public override void SetFocus()
    {
        Button.Focus();
    }

    public override void Configure()
    {
    }

    protected override FrameworkElement CreateEditor()
    {
        // A MinHeight of 250 keeps the history at least 250 units tall whatever space the layout
        // offers.
        VerticalAlignment = VerticalAlignment.Stretch;
        MinHeight = 250;

        Grid = new Grid()
        {
            VerticalAlignment = VerticalAlignment.Stretch
        };

        // The star row and star column take the remaining space, and the auto-sized cell at the
        // bottom right fits the 36 by 36 button.
        Grid.RowDefinitions.Add(new RowDefinition()
        {
            Height = new GridLength(1, GridUnitType.Star)
        });
        Grid.RowDefinitions.Add(new RowDefinition()
        {
            Height = new GridLength(1, GridUnitType.Auto)
        });

        Grid.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        Grid.ColumnDefinitions.Add(new ColumnDefinition()
        {
            Width = new GridLength(1, GridUnitType.Auto)
        });

        Scroll = new TextBoxDecorator()
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // The decorator spans both rows and both columns, so the button in row 1, column 1 sits
        // over the text box's corner instead of taking space beside it.
        Scroll.SetValue(Grid.RowProperty, 0);
        Scroll.SetValue(Grid.RowSpanProperty, 2);
        Scroll.SetValue(Grid.ColumnProperty, 0);
        Scroll.SetValue(Grid.ColumnSpanProperty, 2);

        Grid.Children.Add(Scroll);

        History = new TextBox()
        {
            VerticalAlignment = VerticalAlignment.Top,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            IsReadOnly = true,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        // Each time the box becomes visible, the caret moves to the end and the view scrolls
        // there, so the newest note shows first.
        History.IsVisibleChanged += (o, e) =>
        {
            History.Focus();
            History.CaretIndex = History.Text.Length;
            History.ScrollToEnd();
        };

        // A read-only box changes only through code here, so its handler just scrolls to the end;
        // an editable box reports each edit through CheckChanged.
        History.TextChanged += (o, e) =>
        {
            if (History.IsReadOnly)
            {
                History.Focus();
                History.CaretIndex = History.Text.Length;
                History.ScrollToEnd();
            }
            else
            {
                CheckChanged();
            }
        };

        Scroll.Child = History;

        Button = new Button()
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Content = new Image()
            {
                Source = ObmeLor.WPF.Lucide.plus
            },
            Width = 36,
            Height = 36,
            Margin = new Thickness(0,0,5,5)
        };
        Button.Click += Button_Click;
        Button.SetValue(Grid.RowProperty, 1);
        Button.SetValue(Grid.ColumnProperty, 1);
        Grid.Children.Add(Button);

        return Grid;
    }

    private void Button_Click(Object sender, RoutedEventArgs e)
    {
        var note = new NotePopup()
        {
            Caption = "Add Note",
            Text = ""
        };

        // ShowDialog returns a nullable bool, and only an explicit true adds the note; a cancelled
        // or closed dialog leaves the notes as they were.
        if (note.ShowDialog() is true)
        {
            // When the box is empty, the new note becomes the only entry and is stored exactly as
            // typed, without the time and user prefix that later notes get.
            if (String.IsNullOrEmpty(History.Text))
            {
                _value = [note.Text];
            }
            else
            {
                // Later notes are prefixed with the local time in yyyy-MM-dd HH:mm:ss form, the
                // current user ID and a colon, then appended. The null check covers UpdateValue
                // having set _value to null.
                _value = (_value ?? []).Concatenate([$"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {ClientFactory.UserID}: {note.Text}"]);
            }
            
            // The whole history is rebuilt from _value rather than appended to, so History stays
            // exactly the FormatNotes view of the array.
            History.Text = NotesEditor.FormatNotes(_value);
            History.ScrollToEnd();
            CheckChanged();
        }
    }

    protected override String[] RetrieveValue()
    {
        // If there are no notes, but the history has text, create an array with the history text added.
        if ((_value == null || _value.Length == 0) && !History.Text.IsNullOrWhiteSpace() )
        {
            // For example, typing "call back" into an empty editable box returns a single entry
            // made of the time, the user ID, a colon and "call back".
            return [$"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {ClientFactory.UserID}: {History.Text}"];
        }

        // An editable box over existing notes (AlwaysEnabled) returns its text, split back into
        // the notes that FormatNotes joined.
        if (!History.IsReadOnly && _value != null && _value.Length != 0)
        {
            return History.Text.Split(NotesEditor.Separator);
        }

        // In every other case the stored array is returned as it is, which may be null after
        // UpdateValue cleared it.
        return _value;
    }

    protected override void UpdateValue(String[] value)
    {
        // If the value is empty, or has only one value that's whitespace, set the value to null, (treating it as no Notes)
        if (value == null || (value.Length == 0 || (value.Length == 1 && value[0].IsNullOrWhiteSpace())))
        {
            _value = null;
            History.Text = "";
        }
        else
        {
            _value = value;
            History.Text = NotesEditor.FormatNotes(_value);
        }

        // A missing EditorDefinition counts as AlwaysEnabled being false.
        var AlwaysEnabled = EditorDefinition?.AlwaysEnabled == true;

        // With two notes and AlwaysEnabled off, the box turns grey and only the add button can
        // change it. With no notes, or with AlwaysEnabled on, it stays editable.
        History.IsReadOnly = !AlwaysEnabled && (_value != null && _value.Length != 0 || !string.IsNullOrWhiteSpace(History.Text));
        History.Background = History.IsReadOnly ? new SolidColorBrush(Colors.Gainsboro) : new SolidColorBrush(BGColor);
        // The add button shows only in read-only mode, because an editable box is changed by
        // typing.
        Button.Visibility = History.IsReadOnly ? Visibility.Visible : Visibility.Collapsed;
        History.Focus();
        History.CaretIndex = History.Text.Length;
        History.ScrollToEnd();
    }
}
