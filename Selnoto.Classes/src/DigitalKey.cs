/*
 * Describes a digital key record: a code, a name, a model, a MAC address, an active flag, and
 * three further strings outside the editor order. Each getter goes through GetValue with its
 * backing field and name. Each setter ignores equal values, then raises OnPropertyChanged with old
 * and new values read through the getter. String guards compare ordinally and the Active guard
 * compares booleans, so only real differences raise events.
 */
using System;
using System.Linq.Expressions;

using ObmeLor.Core;

namespace Selnoto.Classes;

public class DigitalKey : Entity, IDigitalKey, IEntity, IRemotable, IPersistent, ILicense<EquipmentLicense>
{
    private string _code;
    private string _name;
    private string _model;
    private string _macAddress;
    private bool _active;
    private string _service;
    private string _characteristic;
    private string _key;

    /// <summary>
    /// Code is first in the editor, visible and editable through a unique-code editor. Its setter
    /// compares ordinally, so "K01" and "k01" are different values.
    /// </summary>
    [EditorSequence(1)]
    [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
    public string Code
    {
        get { return GetValue<string>(typeof(string), ref _code, "Code"); }
        set
        {
            if (string.Equals(_code, value, StringComparison.Ordinal))
                return;
            var old = Code;
            SetValue<string>(typeof(string), ref _code, "Code", value);
            var @new = Code;
            OnPropertyChanged("Code", old, @new);
        }
    }

    [EditorSequence(2)]
    [TextBoxEditor]
    public string Name
    {
        get { return GetValue<string>(typeof(string), ref _name, "Name"); }
        set
        {
            if (string.Equals(_name, value, StringComparison.Ordinal))
                return;
            var old = Name;
            SetValue<string>(typeof(string), ref _name, "Name", value);
            var @new = Name;
            OnPropertyChanged("Name", old, @new);
        }
    }

    /// <summary>
    /// Model and MacAddress are third and fourth in the editor order. Editing is hidden for both,
    /// so they are not changed through the editor.
    /// </summary>
    [EditorSequence(3)]
    [CodeEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
    public string Model
    {
        get { return GetValue<string>(typeof(string), ref _model, "Model"); }
        set
        {
            if (string.Equals(_model, value, StringComparison.Ordinal))
                return;
            var old = Model;
            SetValue<string>(typeof(string), ref _model, "Model", value);
            var @new = Model;
            OnPropertyChanged("Model", old, @new);
        }
    }

    [EditorSequence(4)]
    [TextBoxEditor(Editable = Editable.Hidden)]
    public string MacAddress
    {
        get { return GetValue<string>(typeof(string), ref _macAddress, "MacAddress"); }
        set
        {
            if (string.Equals(_macAddress, value, StringComparison.Ordinal))
                return;
            var old = MacAddress;
            SetValue<string>(typeof(string), ref _macAddress, "MacAddress", value);
            var @new = MacAddress;
            OnPropertyChanged("MacAddress", old, @new);
        }
    }

    /// <summary>
    /// Active is last in the editor order and is the only non-string field. Assigning the same bool
    /// returns before any event.
    /// </summary>
    [EditorSequence(5)]
    [CheckBoxEditor]
    public bool Active
    {
        get { return GetValue<bool>(typeof(bool), ref _active, "Active"); }
        set
        {
            if (_active == value)
                return;
            var old = Active;
            SetValue<bool>(typeof(bool), ref _active, "Active", value);
            var @new = Active;
            OnPropertyChanged("Active", old, @new);
        }
    }

    /// <summary>
    /// Service, Characteristic and Key use NullEditor and have no EditorSequence, unlike the five
    /// fields above.
    /// </summary>
    [NullEditor]
    public string Service
    {
        get { return GetValue<string>(typeof(string), ref _service, "Service"); }
        set
        {
            if (string.Equals(_service, value, StringComparison.Ordinal))
                return;
            var old = Service;
            SetValue<string>(typeof(string), ref _service, "Service", value);
            var @new = Service;
            OnPropertyChanged("Service", old, @new);
        }
    }

    [NullEditor]
    public string Characteristic
    {
        get { return GetValue<string>(typeof(string), ref _characteristic, "Characteristic"); }
        set
        {
            if (string.Equals(_characteristic, value, StringComparison.Ordinal))
                return;
            var old = Characteristic;
            SetValue<string>(typeof(string), ref _characteristic, "Characteristic", value);
            var @new = Characteristic;
            OnPropertyChanged("Characteristic", old, @new);
        }
    }

    [NullEditor]
    public string Key { 
        get => GetValue<string>(typeof(string), ref _key, "Key");
        set
        {
            // As with the other strings, null and empty differ under ordinal comparison, so
            // changing Key from null to "" raises an event.
            if (string.Equals(_key, value, StringComparison.Ordinal))
                return;
            var old = Key;
            SetValue<string>(typeof(string), ref _key, "Key", value);
            var @new = Key;
            OnPropertyChanged("Key", old, @new);
        }
    }
}
