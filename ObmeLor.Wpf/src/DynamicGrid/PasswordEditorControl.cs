/*
 * Edits a password in a PasswordBox, with an optional ".." button that reveals it while the mouse
 * is held on the button. Pressing the button copies the password into a read-only TextBox and
 * swaps that box into the panel in place of the PasswordBox. Releasing the button clears the copy
 * and swaps the PasswordBox back. Reads and writes always use the PasswordBox's Password, so the
 * viewer never affects the value.
 */
using ObmeLor.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ObmeLor.DynamicGrid;
public class PasswordEditorControl : DynamicEditorControl<string, PasswordEditor>
{
    /// <summary>
    /// Backing field that CreateEditor reads when it builds the button, so a setting made before
    /// the button exists still takes effect.
    /// </summary>
    private bool _viewbuttonvisible;
    private Button Button;

    private DockPanel DockPanel;

    private PasswordBox Editor;
    private TextBox Viewer;

    public bool ViewButtonVisible
    {
        get => _viewbuttonvisible;
        set
        {
            _viewbuttonvisible = value;
            // Before CreateEditor runs there is no button, so only the field is stored.
            if (Button is not null)
            {
                Button.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    public override void Configure()
    {
        var editor = EditorDefinition;
        if (editor is null)
        {
            return;
        }

        ViewButtonVisible = editor.ViewButtonVisible;
    }

    protected override FrameworkElement CreateEditor()
    {
        // The definition's setting is also read here, not only in Configure, so the button gets
        // the right visibility whichever of the two runs first.
        if (EditorDefinition is not null)
        {
            var editor = EditorDefinition;
            if (editor is not null)
            {
                ViewButtonVisible = editor.ViewButtonVisible;
            }
        }

        DockPanel = new DockPanel()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        Editor = new PasswordBox()
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        Editor.SetValue(DockPanel.DockProperty, Dock.Left);

        Editor.PasswordChanged += (o, e) =>
        {
            CheckChanged();
        };

        Viewer = new TextBox()
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            IsReadOnly = true
        };
        // The viewer takes the same left dock as the editor, so when swapped in it fills the same
        // space.
        Viewer.SetValue(DockPanel.DockProperty, Dock.Left);

        Button = new Button()
        {
            Content = "..",
            Margin = new Thickness(5, 0, 0, 0),
            Visibility = _viewbuttonvisible ? Visibility.Visible : Visibility.Collapsed,
            Width = 30
        };
        // Preview (tunnelling) mouse events are used because a Button handles the ordinary
        // mouse-down itself. Together they show the password only between press and release.
        Button.PreviewMouseDown += Button_MouseDown;
        Button.PreviewMouseUp += Button_MouseUp;

        Button.SetValue(DockPanel.DockProperty, Dock.Right);
        // The button is added before the editor so it docks at the right, and the editor, added
        // last, fills the rest.
        DockPanel.Children.Add(Button);

        DockPanel.Children.Add(Editor);

        return DockPanel;
    }

    private void Button_MouseDown(object sender, MouseButtonEventArgs e)
    {
        Viewer.Text = Editor.Password;
        DockPanel.Children.Remove(Editor);
        // The viewer is added only if it is absent, so a repeated press without a release does not
        // add it twice.
        if (!DockPanel.Children.Contains(Viewer))
            DockPanel.Children.Add(Viewer);
    }

    private void Button_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Clearing the viewer's text keeps the plain password out of the visual tree once the
        // button is released.
        Viewer.Text = "";
        DockPanel.Children.Remove(Viewer);
        if (!DockPanel.Children.Contains(Editor))
            DockPanel.Children.Add(Editor);
    }

    public override int DesiredHeight()
    {
        return 25;
    }

    public override int DesiredWidth()
    {
        // The width is 150 for the box, plus the 30-wide button, plus its 5-unit margin, giving
        // 185.
        return 150 + (int)Button.Width + 5;
    }

    protected override string RetrieveValue()
    {
        return Editor.Password;
    }

    protected override void UpdateValue(string value)
    {
        Editor.Password = value;

    }

    public override void SetFocus()
    {
        Editor.Focus();
    }

    public override void SetColor(Color color)
    {
        // Both boxes get the colour, since either one may be on screen.
        Editor.Background = new SolidColorBrush(color);
        Viewer.Background = new SolidColorBrush(color);
    }

}
