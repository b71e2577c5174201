/*
 * Shows every visible security descriptor as a row and lets the user switch each token on or off
 * at three levels: global, per group and per user. Token records come in through AddItem and go
 * into three caches keyed by descriptor code. An effective value is found by checking the user
 * record first, then the group record, then the global record, then the descriptor's own default.
 * Image columns draw that value, using faded icons when it is inherited, and the filters and
 * context menus read the same caches. The action methods delete and save token records through
 * Client, update the caches to match, and then refresh the grid.
 */
namespace PrivaTor;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using PRS.Shared;
using Lucide = PRS.Shared.Lucide;

/// <summary>
/// Set GroupID and fill GroupNames, UserNames and UserGroups before columns are loaded: LoadColumns
/// builds the action columns from whatever those members hold at that moment.
/// </summary>
public class GlobalTokenGrid : DynamicGrid<SecurityDescriptor>
{
    /// <summary>
    /// Full icons mark a token that has its own record at the column's level; the faded copies mark
    /// a value inherited from a higher level or from the descriptor default.
    /// </summary>
    private static readonly ImageSource disabled = Lucide.circle_x;
    private static readonly ImageSource tick = Lucide.check_circle;
    private static readonly ImageSource defaultdisabled = disabled.Fade(0.2f);
    private static readonly ImageSource defaulttick = tick.Fade(0.2f);
    
    /// <summary>
    /// Filled once by Reload in the same order as the rows of _table, so LoadItem can find a row's
    /// descriptor by the row's index.
    /// </summary>
    private List<SecurityDescriptor>? _descriptors = null;
    
    /// <summary>
    /// Token caches keyed by descriptor code. Group and user items carry the group or user ID in ID
    /// and the stored record's key in RecordID. The reset methods remove a code's key when they
    /// clear its list.
    /// </summary>
    private Dictionary<string, List<SecurityTokenItem>> _globalItems = new();
    private Dictionary<string, List<SecurityTokenItem>> _groupItems = new();
    private Dictionary<string, List<SecurityTokenItem>> _userItems = new();
    
    /// <summary>
    /// Filter values offered in the header of every action column: two about the effective state
    /// and two about whether the column's own level has a record.
    /// </summary>
    private const string ENABLED_TOKENS = "Enabled";
    private const string DISABLED_TOKENS = "Disabled";
    private const string OVERRIDDEN_TOKENS = "Overridden";
    private const string DEFAULT_TOKENS = "Default";
    
    /// <summary>
    /// ENABLED_FILTERS and OVERRIDDEN_FILTERS are tested as pairs; when both values of a pair are
    /// ticked, that pair places no limit on the row.
    /// </summary>
    private static readonly string[] ENABLED_FILTERS = [ENABLED_TOKENS, DISABLED_TOKENS];
    private static readonly string[] OVERRIDDEN_FILTERS = [OVERRIDDEN_TOKENS, DEFAULT_TOKENS];
    private static readonly string[] ALL_FILTERS = [..ENABLED_FILTERS, ..OVERRIDDEN_FILTERS];
    
    /// <summary>
    /// Starts in the global view (GroupID empty) with no groups or users, so only the Default
    /// action column appears until the dictionaries are filled. Descriptor and Default are hidden
    /// from view, but the image, filter and action methods read both from each row.
    /// </summary>
    public GlobalTokenGrid()
    {
        GroupNames = new();
        UserNames = new();
        UserGroups = new();
        GroupID = Guid.Empty;
        
        HiddenColumns.Add(x => x.Descriptor);
        HiddenColumns.Add(x => x.Default);
        HeaderHeight = 125;
    }

    /// <summary>
    /// FilterRows is set after the base call, so its final value is true whatever the base method
    /// does with the options.
    /// </summary>
    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.FilterRows = true;
    }


    /// <summary>
    /// Group names by group ID, used as column headers; in the global view every key becomes one
    /// action column.
    /// </summary>
    public Dictionary<Guid, string> GroupNames { get; }
    public Dictionary<Guid, string> UserNames { get; }
    /// <summary>
    /// Maps a user ID to its group ID. Every user ID in UserNames, and every user ID in the user
    /// token cache, must be a key here, or the indexer lookups in LoadColumns, GroupAction and
    /// ResetUsers throw KeyNotFoundException.
    /// </summary>
    public Dictionary<Guid, Guid> UserGroups { get;  }
    /// <summary>
    /// Guid.Empty selects the global view; any other value selects that group's view and must be a
    /// key of GroupNames.
    /// </summary>
    public Guid GroupID { get; set; }
    
    protected override DynamicGridColumns LoadColumns()
    {
        DynamicGridColumns<SecurityDescriptor> columns = new();
        columns.Add(x => x.Group, 150, alignment: Alignment.MiddleCenter);
        columns.Add(x => x.Description, 0, alignment: Alignment.MiddleLeft);
        columns.Add(x => x.Category, 200, alignment: Alignment.MiddleCenter);
        
        // Action columns are cleared first, so loading the columns again after GroupID or the
        // dictionaries change does not add duplicate columns.
        ActionColumns.Clear();
        
        // Global view: one Default column for the global level, then one column per group. When a
        // column's action receives a row, it toggles that row; when it receives null, it opens the
        // bulk menu for that column.
        if (GroupID == Guid.Empty)
        {
            ActionColumns.Add(new DynamicImageColumn(
                GlobalImage,
                r => r is not null ? GlobalAction([r], TokenAction.Toggle) : CreateGlobalMenu())
            {
                HeaderText = DEFAULT_TOKENS,
                GetFilter = () => new FuncCheckBoxDynamicGridColumnFilter(
                    GlobalFilter,
                    AllFilterData)
            });
            
            
            // Each foreach iteration has its own copy of groupid, so every column's lambdas keep
            // their own group.
            foreach (Guid groupid in GroupNames.Keys)
            {
                ActionColumns.Add(new DynamicImageColumn(r => GroupImage(r, groupid),
                    r => r is not null ? GroupAction([r], groupid, TokenAction.Toggle) : CreateGroupMenu(groupid))
                {
                    HeaderText = GroupNames[groupid],
                    GetFilter = () => new FuncCheckBoxDynamicGridColumnFilter(
                        (row, pred) => GroupFilter(row, pred, groupid),
                        AllFilterData)
                });
            }
        }
        else
        {
            // Group view: the group's own column, then one column for each user whose UserGroups
            // entry is this group. Example: with users A and B in this group and C in another,
            // three action columns appear.
            ActionColumns.Add(new DynamicImageColumn(r => GroupImage(r, GroupID),
                r => r is not null ? GroupAction([r], GroupID, TokenAction.Toggle) : CreateGroupMenu(GroupID))
            {
                HeaderText = GroupNames[GroupID],
                GetFilter = () => new FuncCheckBoxDynamicGridColumnFilter(
                (row, pred) => GroupFilter(row, pred, GroupID),
                AllFilterData)
            });
            foreach (Guid userid in UserNames.Keys)
            {
                if (UserGroups[userid] == GroupID)
                {
                    ActionColumns.Add(new DynamicImageColumn(r => UserImage(r, GroupID, userid),
                        r => r is not null ? UserAction([r], GroupID, userid, TokenAction.Toggle) : CreateUserMenu(GroupID, userid))
                    {
                        HeaderText = UserNames[userid],
                        GetFilter = () => new FuncCheckBoxDynamicGridColumnFilter(
                            (row, pred) => UserFilter(row, pred, GroupID, userid),
                            AllFilterData)
                    });
                }
            }
        }
        
        return columns;
    }

    /// <summary>
    /// True only when the filter accepts every value in test, for example when both Enabled and
    /// Disabled are ticked.
    /// </summary>
    private static bool MatchFilter(Predicate<object> filter, string[] test)
    {
        return test.All(x => filter(x));
    }
    
    /// <summary>
    /// Each option uses its own text as both label and value, so the predicates are tested with the
    /// plain constant strings.
    /// </summary>
    private IEnumerable<Tuple<string, object>> AllFilterData()
    {
        return ALL_FILTERS.Select(x => new Tuple<string, object>(x, x));
    }

    /// <summary>
    /// Filter for the Default column. Example: with Enabled and Overridden ticked, a row passes
    /// only if its global value (record or default) is on and a global record exists for its code.
    /// If neither value of a pair is ticked, that pair's condition is false and every row is
    /// rejected.
    /// </summary>
    private bool GlobalFilter(CoreRow row, Predicate<object> filter)
    {
        if (MatchFilter(filter, ALL_FILTERS))
        {
            // If it matches all filters, ignore
            return true;
        }
        
        string descriptor = row.Get<SecurityDescriptor, string>(c => c.Descriptor);
        bool globaldefault  = row.Get<SecurityDescriptor, bool>(c => c.Default);
        
        if (!MatchFilter(filter, ENABLED_FILTERS))
        {
            bool globalenabled = GetGlobalOrDefault(descriptor, globaldefault);
            if (!((filter(ENABLED_TOKENS) && globalenabled) || (filter(DISABLED_TOKENS) && !globalenabled)))
            {
                return false;
            }   
        }

        if (!MatchFilter(filter, OVERRIDDEN_FILTERS))
        {
            // Any global record for the code counts as an override, whatever its ID.
            bool overrideen = _globalItems.TryGetValue(descriptor, out var x) && x.Count > 0;
            if (!((filter(OVERRIDDEN_TOKENS) && overrideen) || (filter(DEFAULT_TOKENS) && !overrideen)))
            {
                return false;
            }
        }
        
        return true;
    }
    
    /// <summary>
    /// Same steps as GlobalFilter, but the state falls back from group to global to default, and
    /// only a group record carrying this groupid counts as an override.
    /// </summary>
    private bool GroupFilter(CoreRow row, Predicate<object> filter, Guid groupid)
    {
        if (MatchFilter(filter, ALL_FILTERS))
        {
            // If it matches all filters, ignore
            return true;
        }
        
        string descriptor = row.Get<SecurityDescriptor, string>(c => c.Descriptor);
        bool globaldefault = row.Get<SecurityDescriptor, bool>(c => c.Default);
        
        if (!MatchFilter(filter, ENABLED_FILTERS))
        {
            bool groupenabled = GetGroupOrDefault(descriptor, groupid, globaldefault);
            if (!((filter(ENABLED_TOKENS) && groupenabled) || (filter(DISABLED_TOKENS) && !groupenabled)))
            {
                return false;
            }
        }

        if (!MatchFilter(filter, OVERRIDDEN_FILTERS))
        {
            bool overridden = _groupItems.TryGetValue(descriptor, out var x) && x.Any(x => x.ID == groupid);
            if (!((filter(OVERRIDDEN_TOKENS) && overridden) || (filter(DEFAULT_TOKENS) && !overridden)))
            {
                return false;
            }
        }
        
        return true;
    }
    
    /// <summary>
    /// User version: the state falls back from user to group to global to default, and only a
    /// record for this user counts as an override.
    /// </summary>
    private bool UserFilter(CoreRow row, Predicate<object> filter, Guid groupid, Guid userid)
    {
        if (MatchFilter(filter, ALL_FILTERS))
        {
            // If it matches all filters, ignore
            return true;
        }
        
        string descriptor = row.Get<SecurityDescriptor, string>(c => c.Descriptor);
        bool globaldefault = row.Get<SecurityDescriptor, bool>(c => c.Default);

        if (!MatchFilter(filter, ENABLED_FILTERS))
        {
            bool userenabled = GetUserOrDefault(descriptor, userid, groupid, globaldefault);
            if (!((filter(ENABLED_TOKENS) && userenabled) || (filter(DISABLED_TOKENS) && !userenabled)))
            {
                return false;
            }
        }

        if (!MatchFilter(filter, OVERRIDDEN_FILTERS))
        {
            bool overridden = _userItems.TryGetValue(descriptor, out var x) && x.Any(x => x.ID == userid);
            if (!((filter(OVERRIDDEN_TOKENS) && overridden) || (filter(DEFAULT_TOKENS) && !overridden)))
            {
                return false;
            }
        }
        
        return true;
    }

    /// <summary>
    /// Maps a grid row back to its descriptor by row index. This depends on _descriptors and _table
    /// having been filled in the same order.
    /// </summary>
    public override SecurityDescriptor LoadItem(CoreRow row)
    {
        if (_descriptors is null) throw new Exception("LoadItem() called before Reload()");

        return _descriptors[row.Index];
    }
    
    /// <summary>
    /// Built once and kept for the life of the grid: later reloads hand back the same table without
    /// scanning again. The criteria and sort passed to Reload are not applied here.
    /// </summary>
    CoreTable? _table = null;

    protected override void Reload(Filters<SecurityDescriptor>? criteria, Columns<SecurityDescriptor> columns,
        ref SortOrder<SecurityDescriptor>? sort, System.Threading.CancellationToken token, Action<CoreTable?, Exception?> action)
    {
        if (_table is null)
        {
            Progress.ShowModal("Scanning Tokens..", (progress) =>
            {
                _table = new CoreTable();
                _table.LoadColumns(columns);

                // Load tokens
                if (_descriptors is null)
                {
                    _descriptors = new List<SecurityDescriptor>();
                    // Only descriptors marked Visible become rows. Progress example: the first of
                    // 200 descriptors reports (0 + 1) * 100 / 200 = 0.50%.
                    ISecurityDescriptor[] decscriptors = Security.Descriptors.Where(x => x.Visible).ToArray();

                    foreach (ISecurityDescriptor descriptor in decscriptors)
                    {
                        progress.Report($"Loading Tokens ({((_descriptors.Count + 1) * 100.0) / decscriptors.Length:F2}% complete)");
                        // Default holds the descriptor's own value, which is the last fallback for
                        // every column; the three scope flags are copied from the descriptor's
                        // scopes.
                        SecurityDescriptor desc = new SecurityDescriptor
                        {
                            Category = descriptor.Category,
                            Group = descriptor.Type,
                            Descriptor = descriptor.Code,
                            Description = descriptor.Description,
                            Default = descriptor.Value,
                            IsGlobal = descriptor.HasScope(SecurityDescriptorScope.Global),
                            IsGroup = descriptor.HasScope(SecurityDescriptorScope.Group),
                            IsUser = descriptor.HasScope(SecurityDescriptorScope.User),
                        };
                        
                        _descriptors.Add(desc);

                        // Rows are appended in the same order as _descriptors, which LoadItem
                        // relies on.
                        _table.LoadRow(desc);
                    }
                }
            });
        }
        
        action(_table, null);
    }

    /// <summary>
    /// Files a token record under its descriptor code in the cache for its level; any other type is
    /// ignored. Nothing here checks for duplicates.
    /// </summary>
    public void AddItem(SecurityTokenItem item)
    {
        switch (item.Type)
        {
            case SecurityTokenType.Global:
                _globalItems.GetValueOrAdd(item.Descriptor).Add(item);
                break;
            case SecurityTokenType.Group:
                _groupItems.GetValueOrAdd(item.Descriptor).Add(item);
                break;
            case SecurityTokenType.User:
                _userItems.GetValueOrAdd(item.Descriptor).Add(item);
                break;
        }
    }

    /// <summary>
    /// Used by the action methods to put newly saved records into the caches.
    /// </summary>
    public void AddItems(IEnumerable<SecurityTokenItem> items)
    {
        foreach (var item in items)
        {
            AddItem(item);
        }
    }

    /// <summary>
    /// Returns the Enabled flag of the first global record for the code, or null when there is
    /// none. The record's ID is not checked.
    /// </summary>
    private bool? GetGlobal(string code)
    {
        var items = _globalItems.GetValueOrDefault(code);
        return items?.FirstOrDefault()?.Enabled;
    }

    private bool GetGlobalOrDefault(string code, bool globaldefault)
    {
        return GetGlobal(code) ?? globaldefault;
    }

    private bool? GetGroup(string code, Guid groupid)
    {
        var items = _groupItems.GetValueOrDefault(code);
        return items?.FirstOrDefault(x => x.ID == groupid)?.Enabled;
    }

    /// <summary>
    /// Fallback chain: group record, else global record, else descriptor default. Example: no group
    /// record, a global record of false and a default of true give false.
    /// </summary>
    private bool GetGroupOrDefault(string code, Guid groupid, bool globaldefault)
    {
        return GetGroup(code, groupid) ?? GetGlobalOrDefault(code, globaldefault);
    }

    private bool? GetUser(string code, Guid userid)
    {
        var items = _userItems.GetValueOrDefault(code);
        return items?.FirstOrDefault(x => x.ID == userid)?.Enabled;
    }

    /// <summary>
    /// User record first, then the group chain. Example: no user record, a group record of true and
    /// a global record of false give true.
    /// </summary>
    private bool GetUserOrDefault(string code, Guid userid, Guid groupid, bool globaldefault)
    {
        return GetUser(code, userid) ?? GetGroupOrDefault(code, groupid, globaldefault);
    }
    
    
    /// <summary>
    /// Full tick or cross when a global record exists, faded ones for the descriptor default; null
    /// when there is no row.
    /// </summary>
    private ImageSource? GlobalImage(CoreRow? row)
    {
        if (row is null) return null;
        string descriptor = row.Get<SecurityDescriptor, string>(c => c.Descriptor);
        var value = GetGlobal(descriptor);
        if (value.HasValue)
        {
            if (!value.Value)
            {
                return disabled;
            }

            return tick;
        }
        
        bool globaldefault = row.Get<SecurityDescriptor, bool>(c => c.Default);
        if (!globaldefault)
        {
            return defaultdisabled;
        }

        return defaulttick;
    }
    
    /// <summary>
    /// Full icon for a record of this group; otherwise a faded icon showing the value inherited
    /// from the global level.
    /// </summary>
    private ImageSource? GroupImage(CoreRow? row, Guid groupid)
    {
        if (row is null) return null;
        string descriptor = row.Get<SecurityDescriptor, string>(c => c.Descriptor);
        var value = GetGroup(descriptor, groupid);
        if (value.HasValue)
        {
            if (!value.Value)
            {
                return disabled;
            }

            return tick;
        }
        
        bool globaldefault = row.Get<SecurityDescriptor, bool>(c => c.Default);
        if (!GetGlobalOrDefault(descriptor, globaldefault))
        {
            return defaultdisabled;
        }

        return defaulttick;
    }
    /// <summary>
    /// Full icon for this user's record; otherwise a faded icon showing the value inherited through
    /// the group.
    /// </summary>
    private ImageSource? UserImage(CoreRow? row, Guid groupid, Guid userid)
    {
        if (row is null) return null;
        string descriptor = row.Get<SecurityDescriptor, string>(c => c.Descriptor);
        var value = GetUser(descriptor, userid);
        if (value.HasValue)
        {
            if (!value.Value)
            {
                return disabled;
            }

            return tick;
        }
        
        bool globaldefault = row.Get<SecurityDescriptor, bool>(c => c.Default);
        if (!GetGroupOrDefault(descriptor, groupid, globaldefault))
        {
            return defaultdisabled;
        }

        return defaulttick;
    }

    /// <summary>
    /// Deletes every global record under the given codes, then drops those codes from the cache.
    /// The delete is started without being awaited, and its failures are only logged; the cache
    /// entries are removed right after it starts.
    /// </summary>
    private void ResetGlobals(IEnumerable<string> codes)
    {
        var items = codes
            .SelectMany(x => _globalItems.GetValueOrDefault(x) ?? [])
            .Select(x => new GlobalSecurityToken { ID = x.RecordID }).ToArray();

        // When there is nothing to delete, the cache is left as it is.
        if (items.Length == 0)
        {
            return;
        }
        
        Client.DeleteAsync(items, "").LogIfFail();
        
        foreach (var code in codes)
        {
            _globalItems.Remove(code);
        }
    }
    
    /// <summary>
    /// Guid.Empty means every group's records for the codes; any other ID limits both the delete
    /// and the cache removal to that group. Unlike ResetGlobals, the delete call is made even when
    /// the list is empty.
    /// </summary>
    private void ResetGroups(Guid groupid, IEnumerable<string> codes)
    {
        var list = codes
            .SelectMany(x => _groupItems.GetValueOrDefault(x) ?? []);
        if (groupid != Guid.Empty)
        {
            list = list.Where(x => x.ID == groupid);
        }
        Client.DeleteAsync(list
            .Select(x => new SecurityToken { ID = x.RecordID }).ToArray(),"").LogIfFail();
        
        if (groupid == Guid.Empty)
        {
            foreach (var code in codes)
            {
                _groupItems.Remove(code);
            }
        }
        else
        {
            foreach (var code in codes)
            {
                if (_groupItems.TryGetValue(code, out var x))
                {
                    x.RemoveAll(x => x.ID == groupid);
                    if (x.Count == 0)
                    {
                        _groupItems.Remove(code);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Guid.Empty clears every user's records for the codes. Any other ID clears only users whose
    /// UserGroups entry is that ID, so each user ID in the cache must be a key of UserGroups.
    /// </summary>
    private void ResetUsers(Guid groupid, IEnumerable<string> codes)
    {
        var list = codes
            .SelectMany(x => _userItems.GetValueOrDefault(x) ?? []);
        
        if (groupid != Guid.Empty)
        {
            list = list.Where(x => UserGroups[x.ID] == groupid);
        }
        
        Client.DeleteAsync(list
            .Select(x => new UserSecurityToken { ID = x.RecordID }).ToArray(),"").LogIfFail();
        
        if (groupid == Guid.Empty)
        {
            foreach (var code in codes)
            {
                _userItems.Remove(code);
            }
        }
        else
        {
            foreach (var code in codes)
            {
                if (_userItems.TryGetValue(code, out var x))
                {
                    x.RemoveAll(x => UserGroups[x.ID] == groupid);
                    if (x.Count == 0)
                    {
                        _userItems.Remove(code);
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Clears one user's records for the codes, first on the server and then in the cache, and
    /// drops a code once no user records remain for it.
    /// </summary>
    private void ResetUser(Guid userid, IEnumerable<string> codes)
    {
        Client.DeleteAsync(codes
            .SelectMany(x => _userItems.GetValueOrDefault(x) ?? [])
            .Where(x => x.ID == userid)
            .Select(x => new UserSecurityToken { ID = x.RecordID }).ToArray(),"").LogIfFail();

        foreach (var code in codes)
        {
            if (_userItems.TryGetValue(code, out var x))
            {
                x.RemoveAll(x => x.ID == userid);
                if (x.Count == 0)
                {
                    _userItems.Remove(code);
                }
            }
        }
    }

    /// <summary>
    /// Bulk menu for the Default column. Each command calls GetVisibleRows when it runs, so it acts
    /// on the rows returned at that moment.
    /// </summary>
    private bool CreateGlobalMenu()
    {
        var contextmenu = new ContextMenu();

        contextmenu.Items.Add(new MenuItem()
        {
            Header = "Enable All Tokens",
            Command = new Command(_ => GlobalAction(GetVisibleRows(), TokenAction.Enable))
        });
        contextmenu.Items.Add(new MenuItem()
        {
            Header = "Disable All Tokens",
            Command = new Command(_ => GlobalAction(GetVisibleRows(), TokenAction.Disable))
        });
        contextmenu.Items.Add(new Separator());
        contextmenu.Items.Add(new MenuItem()
        {
            Header = "Reset All Tokens",
            Command = new Command(_ => GlobalAction(GetVisibleRows(), TokenAction.Reset))
        });

        contextmenu.IsOpen = true;


        return false;
    }
    
    /// <summary>
    /// The same menu for one group's column, with groupid captured by the commands.
    /// </summary>
    private bool CreateGroupMenu(Guid groupid)
    {
        var contextmenu = new ContextMenu();

        contextmenu.Items.Add(new MenuItem()
        {
            Header = "Enable All Tokens",
            Command = new Command(_ => GroupAction(GetVisibleRows(), groupid, TokenAction.Enable))
        });
        contextmenu.Items.Add(new MenuItem()
        {
            Header = "Disable All Tokens",
            Command = new Command(_ => GroupAction(GetVisibleRows(), groupid, TokenAction.Disable))
        });
        contextmenu.Items.Add(new Separator());
        contextmenu.Items.Add(new MenuItem()
        {
            Header = "Reset All Tokens",
            Command = new Command(_ => GroupAction(GetVisibleRows(), groupid, TokenAction.Reset))
        });

        contextmenu.IsOpen = true;
        return false;
    }
    /// <summary>
    /// The same menu for one user's column.
    /// </summary>
    private bool CreateUserMenu(Guid groupid, Guid userid)
    {
        var contextmenu = new ContextMenu();

        contextmenu.Items.Add(new MenuItem()
        {
            Header = "Enable All Tokens",
            Command = new Command(_ => UserAction(GetVisibleRows(), groupid, userid, TokenAction.Enable))
        });
        contextmenu.Items.Add(new MenuItem()
        {
            Header = "Disable All Tokens",
            Command = new Command(_ => UserAction(GetVisibleRows(), groupid, userid, TokenAction.Disable))
        });
        contextmenu.Items.Add(new Separator());
        contextmenu.Items.Add(new MenuItem()
        {
            Header = "Reset All Tokens",
            Command = new Command(_ => UserAction(GetVisibleRows(), groupid, userid, TokenAction.Reset))
        });

        contextmenu.IsOpen = true;
        
        return false;
    }

    
    /// <summary>
    /// Toggle flips the current effective value; Reset returns to the value inherited from the
    /// level above, which is the descriptor default at the global level.
    /// </summary>
    private enum TokenAction
    {
        Enable,
        Disable,
        Toggle,
        Reset
    }
    
    /// <summary>
    /// Item1 is the verb shown in the confirmation dialog; Item2 is the caption of the progress
    /// dialog.
    /// </summary>
    private readonly Dictionary<TokenAction, Tuple<string, string>> _tokennames = new()
    {
        { TokenAction.Enable, new Tuple<string, string>("Enable",  "Enabling") },
        { TokenAction.Disable, new Tuple<string, string>("Disable",  "Enabling") },
        { TokenAction.Toggle, new Tuple<string, string>("Toggle", "Enabling") },
        { TokenAction.Reset, new Tuple<string, string>("Reset",  "Enabling") }
    };

    /// <summary>
    /// Sets the global value for the given rows. A global record is kept only when it differs from
    /// the descriptor default. Example: default true, no record, Disable: oldvalue is null and the
    /// effective value is true, so the new value false differs; there is nothing to delete, and a
    /// false record is saved. A later Enable deletes that record and saves nothing.
    /// </summary>
    private bool GlobalAction(IList<CoreRow> rows, TokenAction action)
    {
        if (!rows.Any()) return false;
        string[] codes = rows.Select(r => r.Get<SecurityDescriptor, string>(c => c.Descriptor)).ToArray();
        // Asks about lower levels only if some group or user record exists for a selected code.
        // Yes also clears those records, No keeps them, and Cancel stops before any change.
        bool resetchildren = codes.Any(x => _groupItems.TryGetValue(x, out var a) && a.Count != 0 ||
            _userItems.TryGetValue(x, out var b) && b.Count != 0);

        if (resetchildren)
        {
            var result = MessageBox.Show(
                $"{_tokennames[action].Item1} Group and User Tokens as well?",
                $"{_tokennames[action].Item1} All", MessageBoxButton.YesNoCancel);
            if (result == MessageBoxResult.Cancel) return false;
            resetchildren = result == MessageBoxResult.Yes;
        }

        List<string> resetusers = new();
        List<string> resetgroups = new();
        List<string> resetglobals = new();
        List<GlobalSecurityToken> updates = new();

        Progress.ShowModal($"{_tokennames[action].Item2} Tokens", (progress) =>
        {
            int count = 1;
            foreach (var row in rows)
            {
                // Example: the 3rd of 8 rows reports 3 * 100 / 8 = 37.50%.
                progress.Report($"{_tokennames[action].Item2} Tokens ({(count * 100.0)/rows.Count:F2}% complete)");
                count += 1;
                string descriptor = row.Get<SecurityToken, string>(c => c.Descriptor);
                bool defaultenabled = row.Get<SecurityDescriptor, bool>(c => c.Default);
                var oldvalue = GetGlobal(descriptor);

                // Toggle falls to the default branch: it flips the effective value, which is the
                // record if there is one, else the default.
                var newvalue = action switch
                {
                    TokenAction.Enable => true,
                    TokenAction.Disable => false,
                    TokenAction.Reset => defaultenabled,
                    _ => !(oldvalue ?? defaultenabled),
                };

                // Once Yes was chosen, lower levels are cleared for every selected row, even when
                // that row's global value does not change.
                if (resetchildren)
                {
                    resetgroups.Add(descriptor);
                    resetusers.Add(descriptor);
                }

                // If the new value equals the effective value, this row needs no delete and no
                // save.
                if (newvalue != (oldvalue ?? defaultenabled))
                {
                    if (oldvalue is not null)
                    {
                        resetglobals.Add(descriptor);
                    }

                    if (newvalue != defaultenabled)
                    {
                        GlobalSecurityToken update = new()
                        {
                            Descriptor = descriptor,
                            Enabled = newvalue
                        };

                        updates.Add(update);
                    }
                }
            }
            
            // Deletes run before saves. ResetGlobals drops whole codes from the cache, so adding
            // the new records first would lose them from the cache.
            progress.Report($"Clearing Old Tokens...");
            if (resetusers.Count != 0)
            {
                // Guid.Empty clears the records of every user and every group for these codes.
                ResetUsers(Guid.Empty, resetusers);
            }
            
            if (resetgroups.Count != 0)
            {
                ResetGroups(Guid.Empty, resetgroups);
            }

            if (resetglobals.Count != 0)
            {
                ResetGlobals(resetglobals);
            }

            progress.Report($"Creating new Tokens...");
            if (updates.Count != 0)
            {
                // Records are saved in one call. They are then added to the cache using each
                // update's ID after the save as RecordID; global items use Guid.Empty as their ID.
                Client.Save(updates, "");

                AddItems(updates.Select(x =>
                    new SecurityTokenItem
                    {
                        Type = SecurityTokenType.Global,
                        Descriptor = x.Descriptor,
                        ID = Guid.Empty,
                        RecordID = x.ID,
                        Enabled = x.Enabled
                    }));
            }
        });

        // Runs after the progress work, so the redrawn icons and filters read the updated caches.
        Refresh(false, true);

        return false;
    }
    
    /// <summary>
    /// Same pattern as GlobalAction one level down. The value above is the global value (record or
    /// default), a group record is kept only when it differs from it, and only users in this group
    /// count as lower levels. Example: global record false, no group record, Enable saves a group
    /// record of true; a later Reset deletes it, because false then equals the inherited value.
    /// </summary>
    private bool GroupAction(IList<CoreRow> rows, Guid groupid, TokenAction action)
    {
        if (!rows.Any()) return false;
        string[] codes = rows.Select(r => r.Get<SecurityDescriptor, string>(c => c.Descriptor)).ToArray();
        // Asks only if a user whose UserGroups entry is this group has a record for a selected
        // code.
        bool resetchildren = codes.Any(x => _userItems.TryGetValue(x, out var a) &&
                                            a.Any(b => UserGroups[b.ID] == groupid));

        if (resetchildren)
        {
            MessageBoxResult result = MessageBox.Show(
                $"{_tokennames[action].Item1} User Tokens as well?",
                $"{_tokennames[action].Item1} All", MessageBoxButton.YesNoCancel);
            if (result == MessageBoxResult.Cancel) return false;
            resetchildren = result == MessageBoxResult.Yes;
        }

        List<string> resetusers = new();
        List<string> resetgroups = new();
        List<SecurityToken> updates = new();

        Progress.ShowModal($"{_tokennames[action].Item2} Tokens", (progress) =>
        {
            int count = 1;
            foreach (var row in rows)
            {
                progress.Report($"{_tokennames[action].Item2} Tokens ({(count * 100.0)/rows.Count:F2}% complete)");
                count += 1;
                string descriptor = row.Get<SecurityDescriptor, string>(c => c.Descriptor);
                bool defaultenabled = row.Get<SecurityDescriptor, bool>(c => c.Default);
                var globalenabled = GetGlobalOrDefault(descriptor, defaultenabled);
                var oldvalue = GetGroup(descriptor, groupid);

                var newvalue = action switch
                {
                    TokenAction.Enable => true,
                    TokenAction.Disable => false,
                    TokenAction.Reset => globalenabled,
                    _ => !(oldvalue ?? globalenabled),
                };

                if (resetchildren)
                {
                    resetusers.Add(descriptor);
                }

                if (newvalue != (oldvalue ?? globalenabled))
                {
                    if (oldvalue is not null)
                    {
                        resetgroups.Add(descriptor);
                    }
                    
                    if (newvalue != globalenabled)
                    {
                        // Group = { ID = groupid } sets ID on the Group object the new token
                        // already holds; it does not assign a new object.
                        SecurityToken update = new()
                        {
                            Descriptor = descriptor,
                            Group = { ID = groupid },
                            Enabled = newvalue
                        };

                        updates.Add(update);
                    }
                }

            }

            progress.Report($"Clearing Old Tokens...");
            if (resetusers.Count != 0)
            {
                // Passing groupid limits both resets to this group and its users.
                ResetUsers(groupid, resetusers);
            }

            if (resetgroups.Count != 0)
            {
                ResetGroups(groupid, resetgroups);
            }

            progress.Report($"Creating new Tokens...");
            if (updates.Count != 0)
            {
                // Group items enter the cache with the group ID, which GetGroup matches on.
                Client.Save(updates, "");

                AddItems(updates.Select(x =>
                    new SecurityTokenItem
                    {
                        Type = SecurityTokenType.Group,
                        Descriptor = x.Descriptor,
                        ID = groupid,
                        RecordID = x.ID,
                        Enabled = x.Enabled
                    }));
            }
        });

        Refresh(false, true);

        return false;
    }

    /// <summary>
    /// User version: the inherited value comes from the group chain, only this user's records are
    /// deleted, and no confirmation is asked because there is no lower level.
    /// </summary>
    private bool UserAction(IList<CoreRow> rows, Guid groupid, Guid userid, TokenAction action)
    {
        if (!rows.Any()) return false;
        Progress.ShowModal($"{_tokennames[action].Item2} Tokens", (progress) =>
        {
            List<string> resetusers = new();
            List<UserSecurityToken> updates = new();
            int count = 1;
            foreach (CoreRow row in rows)
            {
                progress.Report($"{_tokennames[action].Item2} Tokens ({(count * 100.0)/rows.Count:F2}% complete)");
                count += 1;
                string descriptor = row.Get<SecurityDescriptor, string>(c => c.Descriptor);
                bool defaultenabled = row.Get<SecurityDescriptor, bool>(c => c.Default);
                bool groupenabled = GetGroupOrDefault(descriptor, groupid, defaultenabled);
                
                var oldvalue = GetUser(descriptor, userid);

                // Here Toggle has its own branch, and the default branch covers Reset, giving the
                // inherited group value.
                var newvalue = action switch
                {
                    TokenAction.Enable => true,
                    TokenAction.Disable => false,
                    TokenAction.Toggle => !(oldvalue ?? groupenabled),
                    _ => groupenabled,
                };

                // Example: inherited group value true, user record false, Reset: the new value
                // true differs from false, so the record is deleted; true equals the group value,
                // so nothing is saved.
                if (newvalue != (oldvalue ?? groupenabled))
                {
                    if (oldvalue is not null)
                    {
                        resetusers.Add(descriptor);
                    }

                    if (newvalue != groupenabled)
                    {
                        // User = { ID = userid } sets the ID on the User object the token already
                        // holds.
                        UserSecurityToken update = new()
                        {
                            Descriptor = descriptor,
                            User = { ID = userid },
                            Enabled = newvalue
                        };

                        updates.Add(update);
                    }
                }
            }
            
            progress.Report("Clearing Old Tokens...");
            if (resetusers.Count != 0)
            {
                ResetUser(userid, resetusers);
            }
            
            progress.Report("Creating new Tokens...");
            if (updates.Count != 0)
            {
                Client.Save(updates, "");

                AddItems(updates.Select(x =>
                    new SecurityTokenItem
                    {
                        Type = SecurityTokenType.User,
                        Descriptor = x.Descriptor,
                        ID = userid,
                        RecordID = x.ID,
                        Enabled = x.Enabled
                    }));
            }
        });

        Refresh(false, true);

        return false;
    }

    /// <summary>
    /// Rows come from the local descriptor scan, so the grid's own delete and save do nothing here;
    /// token changes go only through the action methods.
    /// </summary>
    public override void DeleteItems(params CoreRow[] row)
    {

    }

    public override void SaveItem(SecurityDescriptor item)
    {

    }
}
