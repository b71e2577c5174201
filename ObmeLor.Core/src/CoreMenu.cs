/*
 * Builds a menu as a tree. CoreMenu holds the top-level entries, and CoreMenuHeader is both an
 * entry and a container for further entries. Items carry a caption, an image of type T, an async
 * action and an optional visibility check, and separators carry no data. Every Add method appends
 * in call order and returns the same object, so calls can be chained.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObmeLor.Core;

public class CoreMenu<T>
    where T : class
{
    public List<ICoreMenuItem> Items { get; } = new();

    public CoreMenu<T> AddItem(string header, T image, Func<Task<bool>> action, Func<bool> isVisible = null)
    {
        var item = new CoreMenuItem<T>(header, image, action, isVisible);
        Items.Add(item);
        return this;
    }

    public CoreMenu<T> AddItem(string header, Func<Task<bool>> action, Func<bool> isVisible = null)
    {
        // This passes a null image, which the class constraint on T allows.
        var item = new CoreMenuItem<T>(header, null, action, isVisible);
        Items.Add(item);
        return this;
    }

    public CoreMenu<T> AddSeparator()
    {
        Items.Add(new CoreMenuSeparator());
        return this;
    }

    public CoreMenu<T> AddHeader(CoreMenuHeader<T> header)
    {
        Items.Add(header);
        return this;
    }
}

public class CoreMenuHeader<T> : ICoreMenuContentItem, ICoreMenuItem
    where T : class
{
    public string Header { get; set; }
    public List<ICoreMenuItem> Items { get; } = new();
    public T Image { get; set; }

    /// <summary>
    /// The untyped view casts on set, so assigning an object that is not a T throws
    /// InvalidCastException, while null passes through.
    /// </summary>
    object ICoreMenuContentItem.Image
    {
        get => Image;
        set => Image = (T)value;
    }

    public CoreMenuHeader(string header, T image = null)
    {
        Header = header;
        Image = image;
    }

    /// <summary>
    /// Unlike CoreMenu.AddItem, items added under a header take no visibility check, so their
    /// IsVisible stays null.
    /// </summary>
    public CoreMenuHeader<T> AddItem(string header, T image, Func<Task<bool>> action)
    {
        var item = new CoreMenuItem<T>(header, image, action);
        Items.Add(item);
        return this;
    }

    public CoreMenuHeader<T> AddItem(string header, Func<Task<bool>> action)
    {
        var item = new CoreMenuItem<T>(header, null, action);
        Items.Add(item);
        return this;
    }

    public CoreMenuHeader<T> AddSeparator()
    {
        Items.Add(new CoreMenuSeparator());
        return this;
    }

    public CoreMenuHeader<T> AddHeader(CoreMenuHeader<T> header)
    {
        Items.Add(header);
        return this;
    }
}

public class CoreMenuItem<T> : ICoreMenuItem where T : class
{
    public string Header { get; set; }
    public T Image { get; set;  }
    /// <summary>
    /// None of these classes runs the action or IsVisible; they only store them.
    /// </summary>
    public Func<Task<bool>> Action { get; set; }

    public Func<bool> IsVisible { get; set; }

    public CoreMenuItem(string header, T image = null, Func<Task<bool>> action = null, Func<bool> isVisible = null)
    {
        Header = header;
        Image = image;
        Action = action;
        IsVisible = isVisible;
    }
}

public class CoreMenuSeparator: ICoreMenuItem
{
    public CoreMenuSeparator()
    {
        
    }
}
