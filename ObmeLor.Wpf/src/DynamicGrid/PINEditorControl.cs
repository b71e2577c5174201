/*
 * Shows a read-only PIN with Create and Clear buttons, and the box's text is the value read and
 * written. Create builds a string of ClientFactory.PINLength random digits, then loads Users
 * holding that PIN, and draws again until none is found. Clear empties the box. Every text change,
 * including one from UpdateValue, reaches CheckChanged through TextChanged.
 */
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.WPF;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObmeLor.DynamicGrid;

public class PINEditorControl : DynamicEditorControl<string, PINEditor>
{

    private Button ClearPIN;
    private Button CreatePIN;
    private TextBox Editor;

    public override void Configure()
    {
    }

    protected override FrameworkElement CreateEditor()
    {
        var panel = new DockPanel()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        // The box is read-only and not focusable, so the PIN can be set only by the buttons or by
        // UpdateValue.
        Editor = new TextBox()
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Focusable = false,
            IsReadOnly = true,
            Background = new SolidColorBrush(Colors.Gainsboro)
        };
        Editor.SetValue(DockPanel.DockProperty, Dock.Left);

        Editor.TextChanged += (o, e) => { CheckChanged(); };

        CreatePIN = new Button()
        {
            Content = "Create",
            Width = 50,
            Margin = new Thickness(5, 0, 0, 0),
            Focusable = true
        };
        CreatePIN.SetValue(DockPanel.DockProperty, Dock.Right);
        CreatePIN.Click += CreatePINClick;

        ClearPIN = new Button()
        {
            Content = "Clear",
            Width = 50,
            Margin = new Thickness(5, 0, 0, 0),
            Focusable = true
        };
        ClearPIN.SetValue(DockPanel.DockProperty, Dock.Right);
        ClearPIN.Click += ClearPINClick;

        // Docked children are placed in the order they are added. Clear, added first and docked
        // right, ends up outermost, Create sits inside it, and the editor, as the last child,
        // fills what remains.
        panel.Children.Add(ClearPIN);
        panel.Children.Add(CreatePIN);
        panel.Children.Add(Editor);

        return panel;
    }

    private void CreatePINClick(object sender, RoutedEventArgs e)
    {
        // The wait cursor stays until the method returns, covering every lookup the loop makes.
        using var wait = new WaitCursor();
        String _pin;
        Int32 i;
        do
        {
            _pin = "";
            // Each pass appends one digit from 0 to 9 drawn by the cryptographic generator. Digits
            // are joined as text, so with PINLength 4 a result such as 0371 keeps its leading
            // zero.
            for (i = 0; i < ClientFactory.PINLength; i++)
            {
                _pin += RandomNumberGenerator.GetInt32(10);
            }

            var client = new Client<User>();

            var _u = client.Load(FilterBuilder.IsEqualTo(Filter<User>.Where(x => x.PIN), _pin)).FirstOrDefault();
            // A PIN already held by any User sends the loop round again; it ends only when the
            // lookup returns no User.
            if (_u == null) break;
        } while (true);

        Editor.Text = _pin;
    }

    private void ClearPINClick(object sender, RoutedEventArgs e)
    {
        Editor.Text = "";
    }

    public override int DesiredHeight()
    {
        return 25;
    }

    public override int DesiredWidth()
    {
        // The width is 150 for the text, plus both 50-wide buttons, plus 10 for their two 5-unit
        // left margins: 150 + 50 + 50 + 10 = 260. It reads the buttons, so CreateEditor must have
        // run.
        return 150 + (int)CreatePIN.Width + (int)ClearPIN.Width + 10;
    }

    protected override String RetrieveValue()
    {
        return Editor.Text;
    }

    protected override void UpdateValue(String value)
    {
        Editor.Text = value;

    }

    public override void SetFocus()
    {
        CreatePIN.Focus();
    }

    public override void SetColor(Color color)
    {
    }

}
