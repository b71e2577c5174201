using System;
using System.Collections.Generic;
using System.Linq;

using ObmeLor.Core;

namespace ObmeLor.DynamicGrid;

/// <summary>
/// Makes the editor control for an editor attribute: the registered control class whose editor
/// type is closest to the attribute's type, and among those the one whose value type fits.
/// </summary>
public static class DynamicEditorControlFactory
{
    private static List<(Type Control, Type Editor, Type? Value)>? _controls;

    private static List<(Type Control, Type Editor, Type? Value)> Controls => _controls ??= CoreUtils.Entities
        .Where(x => x is { IsClass: true, IsAbstract: false, ContainsGenericParameters: false } && x.IsSubclassOf(typeof(BaseDynamicEditorControl)))
        .Select(x => (
            Control: x,
            Editor: x.GetSuperclassDefinition(typeof(BaseDynamicEditorControl<>))?.GenericTypeArguments[0],
            Value: (x.GetSuperclassDefinition(typeof(DynamicEditorControl<,>)) ?? x.GetSuperclassDefinition(typeof(DynamicEnclosedEditorControl<,>)))?.GenericTypeArguments[0]))
        .Where(x => x.Editor is not null)
        .Select(x => (x.Control, x.Editor!, x.Value))
        .ToList();

    /// <summary>
    /// How far the editor type sits from editorType: 0 for the type itself, one more for each base
    /// class, and past all base classes for an interface.
    /// </summary>
    private static int Distance(Type editorType, Type type)
    {
        int distance = 0;
        for (var t = editorType; t is not null; t = t.BaseType, distance++)
            if (t == type)
                return distance;
        return distance;
    }

    /// <summary>
    /// The control class for the editor and value type, or null when none is registered.
    /// </summary>
    public static Type? GetControlType(BaseEditor editor, Type valueType)
    {
        var editorType = editor.GetType();
        return Controls
            .Where(x => x.Editor.IsAssignableFrom(editorType))
            .OrderBy(x => Distance(editorType, x.Editor))
            .ThenBy(x => x.Value == valueType ? 0 : x.Value is not null && x.Value.IsAssignableFrom(valueType) ? 1 : 2)
            .Select(x => x.Control)
            .FirstOrDefault();
    }

    public static BaseDynamicEditorControl? CreateControl(BaseEditor editor, Type valueType, IDynamicEditorHost host)
    {
        var type = GetControlType(editor, valueType);
        if (type is null || Activator.CreateInstance(type) is not BaseDynamicEditorControl control)
            return null;
        control.Host = host;
        control.ValueType = valueType;
        control.EditorDefinition = editor;
        return control;
    }
}
