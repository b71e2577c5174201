/*
 * Holds where an owning entity sits in an org chart: who it reports to, the colour it is drawn in
 * and whether it is shown. The link type is a type parameter, so Role uses it with RoleLink and a
 * role reports to another role. All three setters work the same way. They return early on an equal
 * value, capture the old value through the getter, store through SetValue, then raise a change
 * with the old value and the re-read new value.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes;

public class OrgChartSettings<TEntityLink> : EnclosedEntity where TEntityLink : IEntityLink, new()
{
    private TEntityLink _reportsTo;
    [EditorSequence("Org Chart", 1)]
    [Caption("Reports To", IncludePath = false)]
    public TEntityLink ReportsTo
    {
        get => GetValue(ref _reportsTo, nameof(ReportsTo));
        set
        {
            if(Equals(_reportsTo, value)) return;
            var orig = ReportsTo;
            SetValue(ref _reportsTo, nameof(ReportsTo), value);
            OnPropertyChanged(nameof(ReportsTo), orig, ReportsTo);
        }
    }

    private string _color = "#00000000";
    [EditorSequence("Org Chart", 2)]
    [ColorEditor()]
    [Caption("Color", IncludePath = false)]
    public string Color
    {
        get => GetValue(ref _color, nameof(Color));
        set
        {
            if(string.Equals(_color, value, StringComparison.Ordinal)) return;
            var orig = Color;
            SetValue(ref _color, nameof(Color), value);
            OnPropertyChanged(nameof(Color), orig, Color);
        }
    }

    /// <summary>
    /// Starts true, so a new setting is shown until it is turned off.
    /// </summary>
    private bool _visible = true;
    [EditorSequence("Org Chart", 3)]
    [CheckBoxEditor()]
    [Caption("Visible", IncludePath = false)]
    public bool Visible
    {
        get => GetValue(ref _visible, nameof(Visible));
        set
        {
            if(_visible == value) return;
            var orig = Visible;
            SetValue(ref _visible, nameof(Visible), value);
            OnPropertyChanged(nameof(Visible), orig, Visible);
        }
    }
}
