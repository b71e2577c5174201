/*
 * Avalonia user control whose constructor only loads its paired XAML markup.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Data;
using PRSClasses;

namespace PRS.Avalonia.Settings
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
           // Builds the controls declared in the markup; without this call the view shows nothing.
           InitializeComponent();
        }
    }
}
