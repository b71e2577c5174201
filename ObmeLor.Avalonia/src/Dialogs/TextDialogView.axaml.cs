/*
 * Text-entry popup made of three parts. The view focuses its text box once shown and sizes itself
 * to the space offered. The view model holds the title, the text and a multiline flag, and closes
 * the popup with the entered text or with null. The converter turns a bool into top or centered
 * vertical alignment.
 */
#nullable disable
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia.Converters;

namespace ObmeLor.Avalonia.Dialogs;

public partial class TextDialogView: UserControl
{
    private TextDialogViewModel Model => DataContext as TextDialogViewModel;

    public TextDialogView()
    {
        InitializeComponent();
        // Focusing when the text box joins the visual tree puts the caret there as soon as the
        // dialog appears.
        TextBox.AttachedToVisualTree += TextBox_AttachedToVisualTree;
    }

    private void TextBox_AttachedToVisualTree(object sender, VisualTreeAttachmentEventArgs e)
    {
        TextBox.Focus(NavigationMethod.Unspecified);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var deflt =  base.MeasureOverride(availableSize);
        // Multiline fills each finite dimension offered, and single-line fills finite width but
        // keeps its content height. For example, 400 by infinite available gives a width of 400
        // and the measured content height.
        if (Model.Multiline)
        {
            return
                new Size(
                    !double.IsPositiveInfinity(availableSize.Width) ? availableSize.Width : deflt.Width,
                    !double.IsPositiveInfinity(availableSize.Height) ? availableSize.Height : deflt.Height 
                );
        }
        else
        {
            return deflt.WithWidth(!double.IsPositiveInfinity(availableSize.Width) ? availableSize.Width : deflt.Width);
        }
    }
}

public partial class TextDialogViewModel: BasePopupViewModel<string>
{

    [ObservableProperty]
    private string _title = "";

    [ObservableProperty]
    private string _text = "";

    [ObservableProperty]
    private bool _multiline = false;
    
    [RelayCommand]
    private void Cancel()
    {
        // A null result lets callers tell a cancel apart from OK with empty Text.
        Close(null);
    }
    
    [RelayCommand]
    private void OK()
    {
        Close(Text);
    }
    
}

public class TextDialogVerticalAlignmentConverter : AbstractConverter<bool, VerticalAlignment>
{
    protected override VerticalAlignment Convert(bool value, object? parameter = null)
    {
        // True maps to Top and false maps to Center.
        return value ? VerticalAlignment.Top : VerticalAlignment.Center;
    }
}
