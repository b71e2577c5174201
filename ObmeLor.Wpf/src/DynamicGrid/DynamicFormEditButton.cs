/*
 * Describes one button for a form edit window: it holds what the button shows and a callback that
 * receives the window and the button itself. Setting Content raises PropertyChanged, so bound UI
 * picks up new content.
 */
using System;
using System.ComponentModel;
using ObmeLor.WPF;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObmeLor.DynamicGrid;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using Color = System.Windows.Media.Color;

namespace ObmeLor.DynamicGrid;

public class DynamicFormEditButton: INotifyPropertyChanged
{
    /// <summary>
    /// The button is passed back to the callback, so the callback can change that button's Content.
    /// </summary>
    public delegate void DynamicFormEditButtonDelegate(DynamicFormEditWindow window, DynamicFormEditButton button);
    
    private  object _content;
    
    public  object Content
    {
        get => _content; set
        {
            _content = value;
            OnPropertyChanged();
        }
    }

    
    public  DynamicFormEditButtonDelegate Action{ get; set;}

    
    public DynamicFormEditButton(object content, DynamicFormEditButtonDelegate action)
    {
        Content = content;
        Action = action;
    }
    
    
    public event PropertyChangedEventHandler? PropertyChanged;

    
    /// <summary>
    /// CallerMemberName fills in the caller's member name, so the Content setter raises "Content"
    /// without naming it.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
