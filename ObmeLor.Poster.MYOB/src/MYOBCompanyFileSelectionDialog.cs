using System.Windows;
using System.Windows.Controls;
using MYOB.AccountRight.SDK.Contracts;

namespace ObmeLor.Poster.MYOB;

/// <summary>
/// Lists the company files of the signed-in MYOB account and returns the one picked.
/// </summary>
public class MYOBCompanyFileSelectionDialog : Window
{
    private readonly ListBox _files;

    private MYOBCompanyFileSelectionDialog(CompanyFile[] files)
    {
        Title = "Select MYOB Company File";
        Width = 400;
        Height = 300;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        _files = new ListBox { ItemsSource = files, DisplayMemberPath = nameof(CompanyFile.Name) };
        _files.MouseDoubleClick += (_, _) => Choose();

        var ok = new Button { Content = "OK", Width = 80, Margin = new Thickness(0, 5, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        ok.Click += (_, _) => Choose();
        DockPanel.SetDock(ok, Dock.Bottom);

        var panel = new DockPanel { Margin = new Thickness(5) };
        panel.Children.Add(ok);
        panel.Children.Add(_files);
        Content = panel;
    }

    private void Choose()
    {
        if (_files.SelectedItem is not null)
            DialogResult = true;
    }

    /// <summary>
    /// Signs in if needed, then asks for a company file; null when the dialog is cancelled.
    /// </summary>
    public static CompanyFile? SelectCompanyFile()
    {
        var files = MYOBPosterEngine.GetConnectionData().CompanyFileService.GetRange();
        var dialog = new MYOBCompanyFileSelectionDialog(files);
        return dialog.ShowDialog() == true ? (CompanyFile)dialog._files.SelectedItem : null;
    }
}
