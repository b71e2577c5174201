/*
 * Defines a create-task button for digital-form layouts. Its properties hold a string default and
 * a task type that is persisted by its ID alone. Values pass through unchanged: deserializing
 * reads a string, serializing writes it back, and GetValue returns its input.
 */
using System;

using Selnoto.Classes;

using ObmeLor.Core;

namespace PRSClasses;

[Caption("Create Task Button")]
public class DFLayoutAddTaskField : DFLayoutField<DFLayoutAddTaskFieldProperties>, IDFLayoutFormField
{
}

public class DFLayoutAddTaskFieldProperties : DFLayoutFieldProperties<string,string>
{
    private string _defaultValue = "";

    [EditorSequence(-995)]
    [NullEditor]
    public override string Default
    {
        get => GetValue<string>(typeof(string), ref _defaultValue);
        set => SetValue<string>(typeof(string), ref _defaultValue, nameof(Default), value); 
    }

    private KanbanTypeLink _taskType;
    public KanbanTypeLink TaskType
    {
        get => GetValue<KanbanTypeLink>(typeof(KanbanTypeLink), ref _taskType);
        set => SetValue<KanbanTypeLink>(typeof(KanbanTypeLink), ref _taskType, nameof(TaskType), value);
    }

    protected override void LoadProperties()
    {
        base.LoadProperties();
        // Runs after the base properties load. It sets the ID on the existing TaskType link, using
        // Guid.Empty when no "TaskType" property is stored.
        TaskType.ID = GetProperty("TaskType", Guid.Empty);
    }

    protected override void SaveProperties()
    {
        base.SaveProperties();
        // Only the ID is saved, under the same key that LoadProperties reads back.
        SetProperty("TaskType", TaskType.ID);
    }

    public override string DeserializeValue(DFLoadStorageEntry entry) => entry.GetValue<string>();

    public override void SerializeValue(DFSaveStorageEntry entry, string value) => entry.SetValue(value);

    public override string GetValue(string value) => value;

    /// <summary>
    /// Interpolation turns a null value into an empty string, so FormatValue(null) gives "".
    /// </summary>
    public override string FormatValue(string value) => $"{value}";
}
