/*
 * A saved, named filter whose criteria are kept as a serialized string. It also holds a platform
 * visibility setting, a private flag, a sequence number and a selection state. The extension
 * method decides visibility for each platform, and AsFilter turns the stored string back into a
 * typed Filter. The list class groups definitions so they can be kept as configuration settings.
 * Each setter returns early on an unchanged value and otherwise raises a change event with the old
 * and new values.
 */
using System;

namespace ObmeLor.Core;

public static class CoreFilterDefinitionVisibilityExtensions
{
    /// <summary>
    /// Mobile shows the filter only when it is marked DesktopAndMobile. Desktop and output formats
    /// such as print, PDF and spreadsheet always show it, and any other platform, including those
    /// not listed, never does.
    /// </summary>
    public static bool IsVisibleOn(this CoreFilterDefinitionVisibility visibility, Platform platform)
    {
        switch (platform)
        {
            case Platform.Mobile:
                // For example, a filter with any visibility other than DesktopAndMobile returns
                // false here, while the same filter returns true on Desktop.
                return visibility == CoreFilterDefinitionVisibility.DesktopAndMobile;
            case Platform.Desktop:
            case Platform.Email:
            case Platform.Html:
            case Platform.Pdf:
            case Platform.Print:
            case Platform.Spreadsheet:
            case Platform.Word:
                return true;
        }
        return false;
    }
}

public class CoreFilterDefinition : BaseObject, ISequenceable, ICoreFilterDefinition
{
    private string _name = "";
    [EditorSequence(1), TextBoxEditor]
    public string Name
    {
        get
        {
            return _name;
        }
        set { 
            var item = this;
            if (string.Equals(item._name, value, StringComparison.Ordinal)) return;
            var bf = item.Name;
            item._name = value;
            var af = item.Name;
            item.OnPropertyChanged("Name", bf, af);
        }
    }

    private string _filter = "";

    /// <summary>
    /// EditorSequence numbers 1 to 4 order Name, Filter, Visibility and Private in the editor,
    /// while Sequence and IsSelected use NullEditor.
    /// </summary>
    [EditorSequence(2), FilterEditor]
    public string Filter
    {
        get
        {
            return _filter;
        }
        set { 
            var item = this;
            if (string.Equals(item._filter, value, StringComparison.Ordinal)) return;
            var bf = item.Filter;
            item._filter = value;
            var af = item.Filter;
            item.OnPropertyChanged("Filter", bf, af);
        }
    }

    /// <summary>
    /// New definitions start out visible on both desktop and mobile.
    /// </summary>
    private CoreFilterDefinitionVisibility _visibility = CoreFilterDefinitionVisibility.DesktopAndMobile;
    [EditorSequence(3), EnumLookupEditor(typeof(CoreFilterDefinitionVisibility), LookupWidth = 150, ToolTip = "On which platforms is this filter visible?"),Caption("Visible On")]
    public CoreFilterDefinitionVisibility Visibility {
        get
        {
            return _visibility;
        }
        set { 
            var item = this;
            if (item._visibility == value)
                return;
            var bf = item.Visibility;
            item._visibility = value;
            var af = item.Visibility;
            item.OnPropertyChanged(nameof(Visibility), bf, af);
        }
    }
    
    /// <summary>
    /// New definitions start out private, and this property carries a security attribute naming
    /// CanEditGlobalFilters.
    /// </summary>
    private bool _private = true;
    [EditorSequence(4), CheckBoxEditor(ToolTip = "Is this filter private to you?"), SecurityAttribute(typeof(CanEditGlobalFilters))]
    public bool Private {
        get
        {
            return _private;
        }
        set { 
            var item = this;
            if (item._private == value) return;
            var bf = item.Private;
            item._private = value;
            var af = item.Private;
            item.OnPropertyChanged(nameof(Private), bf, af);
        }
    }

    private long _sequence = 0;
    [NullEditor]
    public long Sequence
    {
        get
        {
            return _sequence;
        }
        set { 
            var item = this;
            if (item._sequence == value) return;
            var bf = item.Sequence;
            item._sequence = value;
            var af = item.Sequence;
            item.OnPropertyChanged(nameof(Sequence), bf, af);
        }
    }

    public Filter<T> AsFilter<T>()
    {
        // The stored string is parsed on every call and the result is not cached, so it reflects
        // the current Filter value.
        return Serialization.Deserialize<Filter<T>>(Filter, false);
    }

    private bool _isSelected = false;
    [NullEditor]
    public bool IsSelected {
        get
        {
            return _isSelected;
        }
        set { 
            var item = this;
            if (item._isSelected == value) return;
            var bf = item.IsSelected;
            item._isSelected = value;
            var af = item.IsSelected;
            item.OnPropertyChanged(nameof(IsSelected), bf, af);
        }
    }
}

/// <summary>
/// A plain list of definitions that also implements the global, user and general configuration
/// settings interfaces, so the same list type can be used as either global or user settings. The
/// capacity constructor only pre-sizes the underlying list.
/// </summary>
public class CoreFilterDefinitions : System.Collections.Generic.List<CoreFilterDefinition>, ObmeLor.Configuration.IGlobalConfigurationSettings, ObmeLor.Configuration.IConfigurationSettings, ObmeLor.Configuration.IUserConfigurationSettings
{
    public CoreFilterDefinitions()
    { }
    public CoreFilterDefinitions(int capacity) : base(capacity)
    { }
}
