/*
 * Persisted, remotable group entity with only a Description, whose setter raises a change
 * notification just when the new value differs ordinally.
 */
using System;

namespace ObmeLor.Core;

public class DigitalFormGroup : Entity, IRemotable, IPersistent, ILicense<DigitalFormsLicense>
{
    [EditorSequence(1)]
    [TextBoxEditor]
    public string Description
    {
        get => att;
        set
        {
            if (string.Equals(att, value, StringComparison.Ordinal))
            {
                return;
            }

            var oldValue = Description;
            att = value;
            var newValue = Description;
            OnPropertyChanged(nameof(Description), oldValue, newValue);
        }
    }

    private string att;
}
