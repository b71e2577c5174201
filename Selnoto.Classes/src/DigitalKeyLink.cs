/*
 * Holds a reference to a DigitalKey record as a link entity: ID identifies the linked key, and the
 * other properties carry that key's code, name, model and IDigitalKey fields. Every property uses
 * the same setter pattern. It returns early when the backing field already equals the new value,
 * reads the old value through the getter, stores the new one with SetValue, then raises
 * OnPropertyChanged with both values. As a result, handlers fire only on a real change.
 */
using System;

using ObmeLor.Core;
using ObmeLor.Integration;

namespace Selnoto.Classes;

public class DigitalKeyLink : EntityLink<DigitalKey>, IDigitalKey
{
    /// <summary>
    /// The popup editor on ID is bound to DigitalKey, the same type the lookup class queries.
    /// </summary>
    [CodePopupEditor(typeof(DigitalKey))]
    public override Guid ID
    {
        get => GetValue<Guid>(ref _id);
        set
        {
            // Guid equality is by value, so assigning the ID already held returns here without
            // storing or notifying.
            if (_id == value) return;
            // The old value is read before SetValue so the notification can report both the
            // previous and the new value.
            var __oldValue = ID;
            SetValue<Guid>(ref _id, value);
            OnPropertyChanged(nameof(ID), __oldValue, ID);
        }
    }

    /// <summary>
    /// Starts as Guid.Empty until a key ID is assigned.
    /// </summary>
    private Guid _id = Guid.Empty;

    [CodeEditor(Visible = Visible.Hidden)]
    public string Code
    {
        get => GetValue<string>(ref _code);
        set
        {
            // String == compares contents, so assigning an equal string raises no change event.
            if (_code == value) return;
            var __oldValue = Code;
            SetValue<string>(ref _code, value);
            OnPropertyChanged(nameof(Code), __oldValue, Code);
        }
    }

    /// <summary>
    /// String fields start empty rather than null, so assigning an empty string to a new link
    /// returns early.
    /// </summary>
    private string _code = "";

    [TextBoxEditor(Editable = Editable.Hidden)]
    public string Name
    {
        get => GetValue<string>(ref _name);
        set
        {
            if (_name == value) return;
            var __oldValue = Name;
            SetValue<string>(ref _name, value);
            OnPropertyChanged(nameof(Name), __oldValue, Name);
        }
    }

    private string _name = "";

    [TextBoxEditor(Editable = Editable.Hidden)]
    public string Model
    {
        get => GetValue<string>(ref _model);
        set
        {
            if (_model == value) return;
            var __oldValue = Model;
            SetValue<string>(ref _model, value);
            OnPropertyChanged(nameof(Model), __oldValue, Model);
        }
    }

    private string _model = "";

    #region IDigitalKey

    /// <summary>
    /// MacAddress, Service, Characteristic, Key and Active form the IDigitalKey part and use
    /// NullEditor instead of a text or code editor.
    /// </summary>
    [NullEditor]
    public string MacAddress
    {
        get => GetValue<string>(ref _macAddress);
        set
        {
            if (_macAddress == value) return;
            var __oldValue = MacAddress;
            SetValue<string>(ref _macAddress, value);
            OnPropertyChanged(nameof(MacAddress), __oldValue, MacAddress);
        }
    }

    private string _macAddress = "";

    [NullEditor]
    public string Service
    {
        get => GetValue<string>(ref _service);
        set
        {
            if (_service == value) return;
            var __oldValue = Service;
            SetValue<string>(ref _service, value);
            OnPropertyChanged(nameof(Service), __oldValue, Service);
        }
    }

    private string _service = "";

    [NullEditor]
    public string Characteristic
    {
        get => GetValue<string>(ref _characteristic);
        set
        {
            if (_characteristic == value) return;
            var __oldValue = Characteristic;
            SetValue<string>(ref _characteristic, value);
            OnPropertyChanged(nameof(Characteristic), __oldValue, Characteristic);
        }
    }

    private string _characteristic = "";

    [NullEditor]
    public string Key
    {
        get => GetValue<string>(ref _key);
        set
        {
            if (_key == value) return;
            var __oldValue = Key;
            SetValue<string>(ref _key, value);
            OnPropertyChanged(nameof(Key), __oldValue, Key);
        }
    }

    private string _key = "";

    [NullEditor]
    public bool Active
    {
        get => GetValue<bool>(ref _active);
        set
        {
            if (_active == value) return;
            var __oldValue = Active;
            SetValue<bool>(ref _active, value);
            OnPropertyChanged(nameof(Active), __oldValue, Active);
        }
    }

    /// <summary>
    /// Defaults to false, so assigning false to a new link raises no change event.
    /// </summary>
    private bool _active = false;

    #endregion
}
