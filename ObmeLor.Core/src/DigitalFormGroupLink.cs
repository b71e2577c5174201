/*
 * Link to a DigitalFormGroup holding its ID, picked through a lookup editor, and a copy of its
 * Description shown without editing.
 */
using System;

namespace ObmeLor.Core;

public class DigitalFormGroupLink : EntityLink<DigitalFormGroup>
{
    [LookupEditor(typeof(DigitalFormGroup))]
    [EditorSequence(1)]
    public override Guid ID
    {
        get => atu;
        set
        {
            // Guid compares by value, so assigning the same ID again raises no notification.
            if (atu == value)
            {
                return;
            }

            var oldValue = ID;
            atu = value;
            var newValue = ID;
            OnPropertyChanged(nameof(ID), oldValue, newValue);
        }
    }

    [TextBoxEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
    [EditorSequence(2)]
    public string Description
    {
        get => atv;
        set
        {
            if (string.Equals(atv, value, StringComparison.Ordinal))
            {
                return;
            }

            var oldValue = Description;
            atv = value;
            var newValue = Description;
            OnPropertyChanged(nameof(Description), oldValue, newValue);
        }
    }

    private Guid atu;
    private string atv;
}
