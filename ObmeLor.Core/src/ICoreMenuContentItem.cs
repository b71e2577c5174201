/*
 * A menu item with a header, an optional image and a list of child menu items.
 */
using System.Collections.Generic;

namespace ObmeLor.Core;

public interface ICoreMenuContentItem: ICoreMenuItem
{
    string Header { get; set; }
    object? Image { get; set; }

    List<ICoreMenuItem> Items { get;}

}
