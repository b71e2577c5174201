/*
 * Records a deleted item as a persistent entity: the deletion date, who deleted it, the head table
 * name, a description and a Data string. Each setter uses a DateTime comparison or an ordinal
 * string comparison, and on a change passes the old and new value to OnPropertyChanged in a single
 * call.
 */
using System;

namespace ObmeLor.Core;

public class Deletion : Entity, ILicense<CoreLicense>, IPersistent
{
    [DateTimeEditor(Editable = Editable.Disabled)]
    public DateTime DeletionDate
    {
        get => field;
        set
        {
            // Arguments are evaluated left to right, so the second argument is still the old field
            // and field = value then yields the new one. For example, replacing 9:00 with 10:00
            // reports (9:00, 10:00).
            if (!DateTime.Equals(field, value))
                OnPropertyChanged(nameof(DeletionDate), field, field = value);
        }
    }

    [TextBoxEditor(Editable = Editable.Disabled)]
    public string DeletedBy
    {
        get => field;
        set
        {
            if (!string.Equals(field, value, System.StringComparison.Ordinal))
                OnPropertyChanged(nameof(DeletedBy), field, field = value);
        }
    }

    [TextBoxEditor(Editable = Editable.Disabled)]
    public string HeadTable
    {
        get => field;
        set
        {
            if (!string.Equals(field, value, System.StringComparison.Ordinal))
                OnPropertyChanged(nameof(HeadTable), field, field = value);
        }
    }

    [TextBoxEditor(Editable = Editable.Disabled)]
    public string Description
    {
        get => field;
        set
        {
            if (!string.Equals(field, value, System.StringComparison.Ordinal))
                OnPropertyChanged(nameof(Description), field, field = value);
        }
    }

    [NullEditor] public string Data
    {
        get => field;
        set
        {
            if (!string.Equals(field, value, System.StringComparison.Ordinal))
                OnPropertyChanged(nameof(Data), field, field = value);
        }
    }
}
