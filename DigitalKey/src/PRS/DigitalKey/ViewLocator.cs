/*
 * Turns any ViewModelBase into its view by name: the view's type name must match the view model's
 * full name with "ViewModel" replaced, or a text placeholder is shown instead.
 */
using System;
using ObmeLor.Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Platform.Storage;

namespace PRS.DigitalKey;

public class ViewLocator : IDataTemplate
{
    // Map ViewModels to Views
    public Control? Build(object? param)
    {
        if (param == null)
            return null;

        // For example, PRS.DigitalKey.MainViewModel becomes PRS.DigitalKey.MainView, and every
        // occurrence in the name is replaced.
        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = Type.GetType(name);

        if (type != null)
        
            return (Control)Activator.CreateInstance(type)!;
        
        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data) => data is ViewModelBase;
    
}
