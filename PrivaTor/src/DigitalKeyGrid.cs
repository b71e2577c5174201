/*
 * Grid of digital keys with a menu on each row to connect or disconnect a key. Connecting edits
 * the key in a DigitalKeyForm dialog and saves it on OK; disconnecting asks for confirmation,
 * blanks the key's connection fields and saves. Each save carries a note naming the action.
 */
using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using PRS.Shared;
using System;
using System.Windows;

namespace PrivaTor;

internal class DigitalKeyGrid : DynamicDataGrid<DigitalKey>
{
    public DigitalKeyGrid()
    {
        ActionColumns.Add(
            new DynamicMenuColumn(new DynamicMenuColumn.BuildMenu(KeyMenu), row => DynamicMenuStatus.Enabled)
        );
    }

    private void KeyMenu(DynamicMenuColumn column, CoreRow row)
    {
        // The flag passed last is true for Connect only when the row's MAC address is blank or
        // whitespace, and true for Disconnect only when it is not, so the MAC address decides
        // whether a key counts as connected.
        column.AddItem("Connect Key", Lucide.key_round,
            a => { Activate_Key(a); },
            null,
            String.IsNullOrWhiteSpace(row.Get<DigitalKey, string>(c => c.MacAddress))
        );
        column.AddSeparator();
        column.AddItem("Disconnect Key", Lucide.key_round,
            b => { Remove_Key(b); },
            null,
            !String.IsNullOrWhiteSpace(row.Get<DigitalKey, string>(c => c.MacAddress))
        );
    }

    private void Activate_Key(CoreRow row)
    {
        var key = row.ToObject<DigitalKey>();
        var window = new DigitalKeyForm(key);
        if (window.ShowDialog() == true)
        {
            var client = new Client<DigitalKey>();
            client.Save(key, "Key Connected");
        }
        // The grid refreshes whether or not the dialog was confirmed.
        Refresh(false, true);
    }

    private void Remove_Key(CoreRow row)
    {
        if (MessageBox.Show("Are you sure you wish to disonnect this key?\n\nThis will render the key inoperable until it is reconnected.", "Confirm Disconnect", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
        {
            var key = row.ToObject<DigitalKey>();
            // Blanking these five fields, including the MAC address, makes KeyMenu offer Connect
            // again for this row.
            key.Model = "";
            key.MacAddress = "";
            key.Service = "";
            key.Characteristic = "";
            key.Key = "";
            var client = new Client<DigitalKey>();
            client.Save(key, "Key Disconnected");
            Refresh(false, true);
        }
    }
}
