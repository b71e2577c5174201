/*
 * Shows users in a UserGrid that fills the panel and exposes them to the panel host. Selected and
 * DataModel report the chosen rows, and the toolbar gets security-group and clock-on threshold
 * setup entries. The grid's password editor gets a view button only for users allowed to view
 * passwords.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using Selnoto.Classes;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for UserPanel.xaml
    /// </summary>
    public partial class UserPanel : UserControl, IPanel<User>
    {
        
        private readonly UserGrid Users;
        
        public UserPanel()
        {
            InitializeComponent();

            Users =
                new UserGrid()
                {
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                    VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                    Margin = new System.Windows.Thickness(0)
                };
            // Hooked before the grid is added, so every editor the grid opens passes through
            // Users_OnCustomiseEditor.
            Users.OnCustomiseEditor += Users_OnCustomiseEditor;
            
            AddChild(Users);
        }

        public event DataModelUpdateEvent OnUpdateDataModel;
        
		public bool IsReady { get; set; }
        
        /// <summary>
        /// Keyed by the entity name for User, with the grid's selected rows as the values.
        /// </summary>
        public Dictionary<string, object[]> Selected()
        {
            return new Dictionary<string, object[]>()
            {
                { CoreUtils.EntityName(typeof(User)), Users.SelectedRows },
            };
        }

        public void Setup()
        {
            Users.Refresh(true, false);
        }

        public void Shutdown(CancelEventArgs cancel)
        {
			
        }

        public void CreateToolbarButtons(IPanelHost host)
        {
			HumanResourcesSetupActions.SecurityGroups(host);
			HumanResourcesSetupActions.MobileClockOnThreshold(host);
        }

        public void Refresh()
        {
            Users.Refresh();
        }

        public string SectionName => "Users";

        /// <summary>
        /// Extracts the ID of each user in the selection and builds a model filtered to those IDs;
        /// with two users selected, the filter is an InList of their two IDs.
        /// </summary>
        public DataModel DataModel(Selection selection)
        {
            var users = Users.ExtractValues(x => x.ID, selection).ToArray();
            return new BaseDataModel<User>(Filter<User>.Where(x => x.ID).InList(users));
        }

        public void Heartbeat(TimeSpan time)
        {
            
        }

        private void Users_OnCustomiseEditor(IDynamicEditorForm sender, User[] items, DynamicGridColumn column, BaseEditor editor)
        {
            if (editor is PasswordEditor passwordEditor)
            {
                // The view button is shown only when the current user holds CanViewPasswords and
                // is hidden otherwise.
                passwordEditor.ViewButtonVisible = Security.IsAllowed<CanViewPasswords>();
            }
        }
    }
}
