/*
 * Hosts the Imports grid in a window, passes it the record type and parent ID, and re-raises its
 * import, customise, save and load events as the window's own.
 */
using System;
using System.Windows;
using ObmeLor.Core;
using ObmeLor.Wpf;

namespace ObmeLor.DynamicGrid;

public partial class DynamicImportList : ThemableWindow
{

    public DynamicImportList(Type entitytype, Guid entityid, bool canImport = true)
    {
        InitializeComponent();


        Imports.EntityType   = entitytype;
        Imports.EntityID     = entityid;
        // Without a handler of its own the window accepts every item, matching the grid's default.
        Imports.OnImportItem += o => OnImportItem?.Invoke(o) ?? true;
        // Each handler reads the window's event when it fires, so subscribers added after
        // construction still receive calls.
        Imports.OnCustomiseImport += (o, e) => OnCustomiseImport?.Invoke(o, e);
        Imports.OnSave += (sender,entity) => OnSave?.Invoke(sender, entity);
        Imports.OnLoad +=
            (object sender, Type type, string[]? fields, string? id) => OnLoad?.Invoke(sender, type, fields, id);
        
        Imports.CanImport = canImport;
        // The refresh comes last so the first load uses the type, parent and import setting set
        // above.
        Imports.Refresh(true, true);
    }

    public event OnImportItem OnImportItem;
    
    public event OnCustomiseImport OnCustomiseImport;

    public event ImportSaveEvent OnSave;

    public event ImportLoadEvent OnLoad;
}
