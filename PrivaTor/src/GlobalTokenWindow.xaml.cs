/*
 * Loads security groups, the three kinds of security token (global, group and user), users and
 * employees in one multi-query, then fills the Tokens control's lookup maps and turns each token
 * row into a SecurityTokenItem tagged with its scope. When the query callback has finished, it
 * moves to the UI thread through the Dispatcher to bind the group selector, select its first entry
 * and show it. After that, each selection change pushes the chosen group id into Tokens.GroupID
 * and refreshes the control; the first entry, All Groups, carries Guid.Empty.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Wpf;
using PRS.Shared;
using FilterBuilder = ObmeLor.Core.FilterBuilder;

namespace PrivaTor;

/// <summary>
/// One token row flattened for display; ID holds the owner, which is Guid.Empty for global tokens,
/// the group id for group tokens and the user id for user tokens, while RecordID is the id of the
/// token record itself.
/// </summary>
public class SecurityTokenItem
{
    public SecurityTokenType Type { get; set; }
    public string Descriptor { get; set; }
    public Guid ID { get; set; }
    public Guid RecordID { get; set; }
    public bool Enabled { get; set; }
}

public class SecurityDescriptor : BaseObject
{
    public Guid ID { get; set; }
    public string Group { get; set; }
    public string Category { get; set; }
    public string Descriptor { get; set; }
    public string Description { get; set; }
    public bool Default { get; set; }
    public bool IsGlobal { get; set; }
    public bool IsGroup { get; set; }
    public bool IsUser { get; set; }
}

/// <summary>
///     Interaction logic for GlobalTokenWindow.xaml
/// </summary>
public partial class GlobalTokenWindow
{
    
    /// <summary>
    /// One shared icon used for every entry in the group list and for the Guid.Empty image entry.
    /// </summary>
    private static readonly ImageSource _key = Lucide.key_round;

    /// <summary>
    /// The fixed All Groups entry is placed first, and queried groups are appended after it, so it
    /// stays at index 0 and becomes the default selection.
    /// </summary>
    private readonly List<Tuple<Guid, string, ImageSource>> _groups =
        new List<Tuple<Guid, string, ImageSource>> { new(Guid.Empty, "All Groups", _key) };

    private Dictionary<Guid, ImageSource> _images = new()
    {
        { Guid.Empty, _key },
    };

    public GlobalTokenWindow()
    {
        InitializeComponent();

        // All six queries are gathered here so that the single callback below can work through
        // every result set together.
        var query = new MultiQuery();
        query.Add<SecurityGroup>(null,
            Columns.None<SecurityGroup>().Add(x => x.ID)
                .Add(x => x.Description),
            new SortOrder<SecurityGroup>(x => x.Description));
        query.Add<GlobalSecurityToken>();
        query.Add<SecurityToken>();
        query.Add<UserSecurityToken>();
        // Users and employees are narrowed by the lookup filters and load only the columns needed
        // to build display names and group membership.
        query.Add<User>(LookupFactory.DefineFilter<User>(),
            Columns.None<User>().Add(x => x.ID)
                .Add(x => x.UserID)
                .Add(x => x.SecurityGroup.ID));
        query.Add<Employee>(LookupFactory.DefineFilter<Employee>(),
            Columns.None<Employee>().Add(x => x.User.ID)
                .Add(x => x.Name));

        // Control properties are set through Dispatcher.Invoke at the end of this callback, while
        // the Tokens maps are filled directly in it.
        query.Query(q =>
        {
            _groups.AddRange(q.Get<SecurityGroup>().Rows.Select(r => new Tuple<Guid, string, ImageSource>(
                r.Get<SecurityGroup, Guid>(x => x.ID),
                r.Get<SecurityGroup, string>(x => x.Description), _key
            )));

            // Fills Tokens.GroupNames with group id to description, using the same group rows as
            // the selector list.
            q.Get<SecurityGroup>().IntoDictionary<SecurityGroup, Guid>(Tokens.GroupNames, x => x.ID, r => r.Description);

            // The display name is the linked employee's name if one exists, otherwise the user's
            // UserID; finding the employee is a linear search, so cost grows with users times
            // employees.
            foreach (var user in q.Get<User>().Rows)
            {
                var userid = user.Get<User, Guid>(x => x.ID);
                var employee = q.Get<Employee>().Rows.FirstOrDefault(r =>
                    r.Get<Employee, Guid>(x => x.User.ID) == userid);
                var name = employee != null ? employee.Get<Employee, string>(c => c.Name) : user.Get<User, string>(x => x.UserID);
                var groupid = user.Get<User, Guid>(x => x.SecurityGroup.ID);
                
                // Indexer assignment overwrites, so a repeated user id keeps its last values
                // instead of throwing.
                Tokens.UserNames[userid] = name;
                Tokens.UserGroups[userid] = groupid;
            }

            // Descriptors keep only the text after the last dot, for example "Module.Edit.Allow"
            // becomes "Allow"; a descriptor with no dot is kept whole.
            foreach (var row in q.Get<GlobalSecurityToken>().Rows)
            {
                Tokens.AddItem(new SecurityTokenItem
                {
                    Descriptor = row.Get<GlobalSecurityToken, string>(c => c.Descriptor).Split('.').Last(),
                    Type = SecurityTokenType.Global,
                    RecordID = row.Get<GlobalSecurityToken, Guid>(x => x.ID),
                    ID = Guid.Empty,
                    Enabled = row.Get<GlobalSecurityToken, bool>(c => c.Enabled)
                });
            }
            foreach (var row in q.Get<SecurityToken>().Rows)
            {
                Tokens.AddItem(new SecurityTokenItem
                {
                    Descriptor = row.Get<SecurityToken, string>(c => c.Descriptor).Split('.').Last(),
                    Type = SecurityTokenType.Group,
                    RecordID = row.Get<SecurityToken, Guid>(x => x.ID),
                    ID = row.Get<SecurityToken, Guid>(x => x.Group.ID),
                    Enabled = row.Get<SecurityToken, bool>(c => c.Enabled)
                });
            }
            foreach (var row in q.Get<UserSecurityToken>().Rows)
            {
                var userid = row.Get<UserSecurityToken, Guid>(c => c.User.ID);
                // User tokens whose user was not returned by the filtered user query are skipped,
                // so every user item has a known name and group.
                if (Tokens.UserGroups.ContainsKey(userid))
                {
                    var token = new SecurityTokenItem
                    {
                        Descriptor = row.Get<UserSecurityToken, string>(c => c.Descriptor).Split('.').Last(),
                        Type = SecurityTokenType.User,
                        RecordID = row.Get<SecurityToken, Guid>(x => x.ID),
                        ID = row.Get<UserSecurityToken, Guid>(x => x.User.ID),
                        Enabled = row.Get<UserSecurityToken, bool>(c => c.Enabled)
                    };
                    Tokens.AddItem(token);
                }
            }

            Dispatcher.Invoke(() =>
            {
                Groups.ItemsSource = _groups;
                Groups.SelectedItem = _groups.FirstOrDefault();
                Groups.Visibility = Visibility.Visible;
            });
        });
    }

    private void Groups_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores a null or unexpected selection; otherwise Item1 is the group id, which is
        // Guid.Empty for All Groups.
        if (Groups.SelectedItem is not Tuple<Guid, string, ImageSource> selected) return;
        Tokens.GroupID = selected.Item1;
        Tokens.Refresh();
    }
}
