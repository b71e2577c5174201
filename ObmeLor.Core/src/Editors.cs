/*
 * Callback types for editor buttons: click handlers, either untyped or with a class-typed item,
 * enabled and visible notifications, and button creation.
 */
namespace ObmeLor.Core;

public delegate void EditorButtonClick(object editor, object item);

public delegate void EditorButtonClick<T>(object editor, T item) where T : class;

public delegate void EditorButtonEnabled(bool enabled);

public delegate void EditorButtonVisible(bool visible);

public delegate void EmbeddedListEditorCreateButtons(object sender);
