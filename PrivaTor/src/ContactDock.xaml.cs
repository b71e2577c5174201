/*
 * Dock panel whose content is a ContactGrid built in Setup, which also refreshes that grid once.
 * Refresh only reaches the grid after Setup has created it.
 */
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Wpf;

namespace PrivaTor;

/// <summary>
/// Interaction logic for ContactDock.xaml
/// </summary>
public partial class ContactDock : UserControl, IDockPanel
{
    public ContactDock()
    {
        InitializeComponent();
    }
    
    private ContactGrid _contacts;
    
    public void Setup()
    {
        _contacts = new ContactGrid();
        Content = _contacts;
        _contacts.Refresh(true, false);
    }

    public void Refresh()
    {
        // The null-conditional call turns a Refresh before Setup into a no-op.
        _contacts?.Refresh(false, true);
    }
}
