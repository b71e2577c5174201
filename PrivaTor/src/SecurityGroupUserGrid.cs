/*
 * Manages which users belong to a security group. Rows cannot be edited or imported, only added
 * and removed. Removing a user clears their group and saves immediately. Adding lets the user pick
 * people in a dialog, asks for confirmation before moving anyone from another group, and then
 * assigns and saves each one.
 */
using System;
using System.Linq;

using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.DynamicGrid;
using ObmeLor.Clients;

namespace PrivaTor
{
    public class SecurityGroupUserGrid : DynamicOneToManyGrid<SecurityGroup, User>
    {
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            options.EditRows = false;
            options.ImportData = false;
        }

        protected override void OnDeleteItem(User item)
        {
            // Deleting a row detaches the user from the group rather than deleting the user
            // record.
            item.SecurityGroup.ID = Guid.Empty;
            Client.Save(item, "Removed from Security Group");
        }

        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            Guid[] selectected = Items.Select(x => x.ID).ToArray();

            // Users already in this grid are excluded from the picker.
            MultiSelectDialog<User> dialog = new MultiSelectDialog<User>(Filter<User>.Where(x => x.ID).NotInList(selectected), null);
            if(!dialog.ShowDialog("Assign Users to Security Group"))
                return;

            Columns<User> cols = DynamicGridUtils.LoadEditorColumns(DataColumns()).Add(x => x.SecurityGroup.ID).Add(x => x.SecurityGroup.Code);

            User[] users = dialog.Items(cols).Where(x => x.ID != Guid.Empty).ToArray();
            if(users.Length == 0)
                return;

            // Users with no group, or already in this group, are assigned without asking. Only
            // those in a different group are listed for confirmation, and declining cancels the
            // whole add.
            User[] movedUsers = users.Where(x => x.SecurityGroup.ID != Guid.Empty && x.SecurityGroup.ID != Item.ID).ToArray();
            if(movedUsers.Length > 0)
            {
                string msg = string.Join("\n", movedUsers.Select(x => $"- {x.UserID} ({x.SecurityGroup.Code})"));
                if(!MessageWindow.ShowYesNo($"The following users are already in another security group and will be moved to this one:\n\n{msg}\n\nContinue?", "Reassign Users"))
                    return;
            }

            foreach(User user in users)
            {
                user.SecurityGroup.ID = Item.ID;
                user.SecurityGroup.Synchronise(Item);
                SaveItem(user);
            }
            DoChanged();

            Refresh(false, true);
        }
    }
}
