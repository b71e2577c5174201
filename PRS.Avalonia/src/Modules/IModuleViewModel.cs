/*
 * Module view-model contract exposing a title, a getter for it, and a title-changed event carrying
 * a string.
 */
using System;
using DynamicData;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;


public interface IModuleViewModel
{
    public string Title { get; }

    public event Action<string> OnTitleChanged;
    
    public string GetTitle();
}
