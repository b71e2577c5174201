/*
 * Binds a digital form to an entity and a form instance through a set of variables. Load and
 * Update run asynchronously through callbacks, and BeforeModelSaved and OnModelSaved events
 * surround saving. Entity values are read and written by name.
 */
using System;
using ObmeLor.Clients;

namespace ObmeLor.Core;

public interface IDigitalFormDataModel
{
    Entity? Entity { get; set; }
    IDigitalFormInstance? Instance { get; set; }

    DigitalFormVariable[] Variables { get; set; }

    event DigitalFormUpdateHandler OnModelSaved;
    event DigitalFormBeforeUpdateHandler BeforeModelSaved;

    /// <summary>
    /// Load requires a callback, while the Update callback defaults to null.
    /// </summary>
    void Load(Action<IDigitalFormDataModel> callback);
    void Update(Action<IDigitalFormDataModel> callback = null);

    void DuplicateInstance();

    public object? GetEntityValue(string name);
    public void SetEntityValue(string name, object? value);
}
