/*
 * Editor grid for PostableSettings. On the PosterType combo editor it adds a Settings button and a
 * Global Settings button, and keeps their state in step with the chosen poster type. It makes
 * ShowPullButton read-only unless the postable type's engine implements IPullerEngine<>. Each
 * button loads the relevant settings object through PosterUtils and edits it in a second grid. The
 * object is saved only if that edit is accepted. The static Configure methods run the same load,
 * edit and save steps without this grid.
 */
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf.Grids;

using System;
using System.Collections.Generic;
using System.Linq;

namespace ObmeLor.Wpf
{
    public class PostableSettingsGrid : DynamicItemsListGrid<PostableSettings>
    {
        public PostableSettingsGrid()
        {
            // Both hooks are attached once, for every editor form this grid opens.
            OnCustomiseEditor += PostableSettingsGrid_OnCustomiseEditor;
            OnEditorValueChanged += PostableSettingsGrid_OnEditorValueChanged;
        }

        /// <summary>
        /// Runs on each value change but reacts only to PosterType. It depends on OnCustomiseEditor
        /// having installed Settings at index 0 and Global Settings at index 1. The empty
        /// dictionary means no other field values are changed.
        /// </summary>
        private Dictionary<string, object?> PostableSettingsGrid_OnEditorValueChanged(object sender, string name, object? value)
        {
            var component = (IDynamicEditorForm)sender;
            if (name == nameof(PostableSettings.PosterType))
            {
                var PosterTypeEditor = (component.FindEditor(name) as LookupEditorControl)!;
                (PosterTypeEditor.EditorDefinition as ComboLookupEditor)!.Buttons![0].SetEnabled(!string.IsNullOrWhiteSpace(value as string));
                (PosterTypeEditor.EditorDefinition as ComboLookupEditor)!.Buttons![1].SetVisible(CoreUtils.GetEntityOrNull(value as string)?.IsAssignableTo(typeof(IGlobalSettingsPoster)) ?? false);
            }
            return new Dictionary<string, object?>();
        }

        private void PostableSettingsGrid_OnCustomiseEditor(IDynamicEditorForm sender, PostableSettings[]? items, DynamicGridColumn column, BaseEditor editor)
        {
            // Only the first item is used; a null or empty array leaves the editors untouched.
            var item = items?.FirstOrDefault();
            if (item is null)
                return;

            if (column.ColumnName == nameof(PostableSettings.PosterType))
            {
                if (editor is ComboLookupEditor comboEditor)
                {
                    // The order of the two buttons here fixes the indices that the value-changed
                    // handler uses.
                    var settingsButton = new EditorButton(item, "Settings", 60, ViewSettings);
                    settingsButton.SetEnabled(!String.IsNullOrWhiteSpace(item.PosterType));
                    var globalButton = new EditorButton(item, "Global Settings", 100, ViewGlobalSettings);
                    // Visible only when PosterType resolves to a type assignable to
                    // IGlobalSettingsPoster; an unknown or empty name gives false.
                    globalButton.SetVisible(CoreUtils.GetEntityOrNull(item.PosterType)?.IsAssignableTo(typeof(IGlobalSettingsPoster)) ?? false);
                    comboEditor.Buttons = [settingsButton, globalButton];
                }
            }
            else if (column.ColumnName == nameof(PostableSettings.ShowPullButton))
            {
                var type = CoreUtils.GetEntityOrNull(item.PostableType);
                // Stays false, leaving the field read-only, when the postable type does not
                // resolve or the engine lookup fails.
                var canPull = false;
                if (type is not null)
                {
                    var engine = PosterUtils.GetEngine(type);
                    if (engine.Get(out Type? result, out _))
                        canPull = CoreUtils.HasInterface(result, typeof(IPullerEngine<>));
                }
                editor.Editable = canPull ? Editable.INHERIT : Editable.READONLY;
            }
        }

        /// <summary>
        /// Takes the generic argument of IGlobalSettingsPoster&lt;&gt; on the poster type as the
        /// settings type, and returns silently when the poster does not implement it.
        /// </summary>
        private void ViewGlobalSettings(object? editor, object item)
        {
            if (item is not PostableSettings entry)
                return;

            var posterType = CoreUtils.GetEntityOrNull(entry.PosterType);

            var globalSettingsType = posterType?.GetInterfaceDefinition(typeof(IGlobalSettingsPoster<>))?.GenericTypeArguments[0];

            if (globalSettingsType is null)
                return;

            ConfigureGlobalPosterSettings(globalSettingsType);
        }

        /// <summary>
        /// Requires the postable type to resolve. The settings type is the second generic argument
        /// of the poster's IPoster&lt;,&gt; interface.
        /// </summary>
        private void ViewSettings(object? editor, object item)
        {
            if (item is not PostableSettings entry)
                return;
            var postableType = CoreUtils.GetEntityOrNull(entry.PostableType);
            if (postableType == null)
                return;

            var posterType = CoreUtils.GetEntityOrNull(entry.PosterType);

            var settingsType = posterType?.GetInterfaceDefinition(typeof(IPoster<,>))!.GenericTypeArguments[1];
            ConfigurePosterSettings(postableType, settingsType!);            
        }

        /// <summary>
        /// Loads the single global settings object, edits it in a DynamicItemsListGrid, and saves
        /// it only when the edit is accepted; the return value says whether it was saved.
        /// </summary>
        public static bool ConfigureGlobalPosterSettings(Type globalSettingsType)
        {
            var settings = PosterUtils.LoadGlobalPosterSettings(globalSettingsType);
            var grid = DynamicGridUtils.CreateDynamicGrid(typeof(DynamicItemsListGrid<>), globalSettingsType);

            if (grid.EditItems(new object[] { settings }))
            {
                PosterUtils.SaveGlobalPosterSettings(globalSettingsType, settings);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same flow as the global version, but the settings are per entity type and the editor is
        /// a PosterSettingsGrid&lt;&gt;.
        /// </summary>
        public static bool ConfigurePosterSettings(Type entityType, Type settingsType)
        {
            var settings = PosterUtils.LoadPosterSettings(entityType, settingsType);
            var grid = DynamicGridUtils.CreateDynamicGrid(typeof(PosterSettingsGrid<>), settingsType);

            if (grid.EditItems(new object[] { settings }))
            {
                PosterUtils.SavePosterSettings(entityType, settingsType, settings);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Generic shorthand that passes typeof(T) as the entity type.
        /// </summary>
        public static bool ConfigurePosterSettings<T>(Type settingsType) where T: Entity, IPostable, IRemotable, IPersistent, new()
        {
            return ConfigurePosterSettings(typeof(T), settingsType);
        }
    }
}
