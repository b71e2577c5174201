/*
 * Lets Avalonia data templates pick a view for any IViewModelBase by deriving the view's type name
 * from the view model's type name.
 */
using System;

using Avalonia.Controls;
using Avalonia.Controls.Templates;

using CommunityToolkit.Mvvm.ComponentModel;

using ObmeLor.Avalonia;

namespace PRS.Avalonia
{
    /// <summary>
    /// Given a view model, returns the corresponding view if possible.
    /// </summary>
    public class ViewLocator : IDataTemplate
    {

        public Control? Build(object? param)
        {
            if (param is null)
                return null;

            // For a generic type, the name is cut at the backtick, which also drops the assembly
            // part, so Type.GetType then searches only the calling assembly and the core library.
            var name = param.GetType().AssemblyQualifiedName!;
            var backtickIndex = name.IndexOf('`');
            if (backtickIndex != -1)
            {
                name = name[..backtickIndex];
            }

            // Every occurrence is replaced; e.g. "PRS.Avalonia.TestViewModel, PRS.Avalonia, …"
            // becomes "PRS.Avalonia.TestView, PRS.Avalonia, …".
            name = name.Replace("ViewModel", "View", StringComparison.Ordinal);
            
            var type = Type.GetType(name);

            if (type != null)
            {
                return (Control)Activator.CreateInstance(type)!;
            }
            return new TextBlock { Text = "Not Found: " + name };
        }

        public bool Match(object? data)
        {
            return data is IViewModelBase;
        }
    }
}
