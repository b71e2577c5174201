/*
 * Specifies the contract for a form that edits an array of BaseObject items. The caller configures
 * it through Setup, hooks its load, validation, editor-customisation and save callbacks, and then
 * reads or writes editor values by column name.
 */
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.WPF;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace ObmeLor.DynamicGrid
{


    /// <summary>
    /// Interface for all editor forms being used in DynamicGrid.
    /// </summary>
    public interface IDynamicEditorForm
    {
        event OnBeforeLoad OnBeforeLoad;

        /// <summary>
        /// Run <see cref="OnBeforeLoad"/>.
        /// </summary>
        void BeforeLoad();

        event OnAfterLoad OnAfterLoad;

        /// <summary>
        /// Run <see cref="OnAfterLoad"/>.
        /// </summary>
        void AfterLoad();

        event OnValidateData OnValidateData;

        /// <summary>
        /// These are set-only delegate properties, not events. Callers assign them and cannot read
        /// them back or use += on them.
        /// </summary>
        OnCustomiseColumns OnCustomiseColumns { set; }
        OnDefineLookupFilter OnDefineFilter { set; }
        OnDefineLookup OnDefineLookups { set; }
        DefineEditorEventHandler OnDefineEditor { set; }
        event OnFormCustomiseEditor OnFormCustomiseEditor;
        OnReconfigureEditors OnReconfigureEditors { set; }
        event OnCreateEditorControl OnCreateEditorControl;
        event OnAfterEditorValueChanged OnAfterEditorValueChanged;
        event EditorValueChangedHandler OnEditorValueChanged;

        event OnSelectPage OnSelectPage;
        DynamicGridSaveEvent OnSaveItem { set; }

        DynamicEditorPages Pages { get; }

        public delegate void OnReloadEventHandler(IDynamicEditorForm form);

        event OnReloadEventHandler OnReload;

        bool ReadOnly { get; set; }
        BaseObject[] Items { get; set; }
        BaseDynamicGridEditModel Model { get; set; }

        /// <summary>
        /// Only the item type is required. The page-data handler has the same Func&lt;Type,
        /// CoreTable&gt; shape that editor pages receive in Load.
        /// </summary>
        void Setup(Type type, DynamicEditorPages? pages = null, DynamicEditorButtons? buttons = null, Func<Type, CoreTable>? pageDataHandler = null, bool preloadPages = false);

        /// <summary>
        /// When this returns true, the NotNullWhen attribute guarantees that editor is non-null.
        /// </summary>
        bool TryFindEditor(string columnname, [NotNullWhen(true)] out IDynamicEditorControl? editor);

        object GetEditorValue(string columnName);
        void SetEditorValue(string columnName, object value);

        void SetLayoutType<T>() where T : DynamicEditorGridLayout;
        void SetLayout(DynamicEditorGridLayout layout);

        /// <summary>
        /// The saved flag tells the pages whether the edit ended in a save.
        /// </summary>
        void UnloadEditorPages(bool saved);
    }

}
