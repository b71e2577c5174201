/*
 * Defines dashboards and the join entity that assigns them to roles. Dashboard carries its
 * section, name, thumbnail, visibility and a stored layout, plus a RolesCount formula that counts
 * the DashboardRole rows pointing at it. DashboardRole pairs one RoleLink with one DashboardLink,
 * and access to it follows the Dashboard view and edit permissions.
 */
using System;

using ObmeLor.Core;
using System.Linq.Expressions;

namespace Selnoto.Classes
{
    public class Dashboard : Entity, IRemotable, IPersistent
    {
        private string _section;
        private string _name;
        private ImageDocumentLink _thumbnail;
        private bool _visible;
        private int _rolesCount;
        private string _layout;

        /// <summary>
        /// Counts DashboardRole IDs whose Dashboard.ID equals this dashboard's ID, so a dashboard
        /// assigned to three roles gets a RolesCount of 3.
        /// </summary>
        private class RolesCountFormula : ComplexFormulaGenerator<Dashboard, int>
        {
            public override IComplexFormulaNode<Dashboard, int> GetFormula()
            {
                return Count<DashboardRole, Guid>(x => x.Property(x => x.ID)).WithLink(x => x.Dashboard.ID, x => x.ID);
            }
        }

        [EditorSequence(1)]
        public string Section { get => GetValue(ref _section, nameof(Section)); set => SetValue(ref _section, nameof(Section), value); }
        
        [EditorSequence(2)]
        public string Name { get=> GetValue(ref _name, nameof(Name)); set => SetValue(ref _name, nameof(Name), value); }

        [EditorSequence(3)]
        public ImageDocumentLink Thumbnail { get=> GetValue(ref _thumbnail, nameof(Thumbnail)); set => SetValue(ref _thumbnail, nameof(Thumbnail), value); }

        [EditorSequence(4)]
        public bool Visible { get=> GetValue(ref _visible, nameof(Visible)); set => SetValue(ref _visible, nameof(Visible), value); }
        
        [ComplexFormula(typeof(RolesCountFormula))]
        public int RolesCount { get=> GetValue(ref _rolesCount, nameof(RolesCount)); set => SetValue(ref _rolesCount, nameof(RolesCount), value); }
        
        [NullEditor]
        public string Layout { get=> GetValue(ref _layout, nameof(Layout)); set => SetValue(ref _layout, nameof(Layout), value); }

        /// <summary>
        /// Runs once per process, before the type is first used, and registers Name and Visible as
        /// the default columns for Dashboard.
        /// </summary>
        static Dashboard()
        {
            DefaultColumns.Add<Dashboard>(x => x.Name);
            DefaultColumns.Add<Dashboard>(x => x.Visible);
        }
        
        public Dashboard()
        {
            // Set on the field, so new dashboards start visible without going through the Visible
            // setter.
            _visible = true;
        }
    }

    public class DashboardLink: EntityLink<Dashboard> 
    {
        private Guid _id;

        [PopupEditor(typeof(Dashboard))]
        public override Guid ID { get=> GetValue(ref _id, nameof(ID)); set => SetValue(ref _id, nameof(ID), value); }
    }

    [EntitySecurity(typeof(CanView<Dashboard>), typeof(CanEdit<Dashboard>), typeof(CanEdit<Dashboard>))]
    public class DashboardRole : Entity, IRemotable, IPersistent, IManyToMany<Dashboard, Role>, ILicense<DashboardLicense>
    {
        private RoleLink _role;
        private DashboardLink _dashboard;

        /// <summary>
        /// Marked for cascade on delete, the same as Dashboard below, which ties each assignment to
        /// both its role and its dashboard.
        /// </summary>
        [EditorSequence(0)]
        [EntityRelationship(DeleteAction.Cascade)]
        public RoleLink Role { get=> GetValue(ref _role, nameof(Role)); set => SetValue(ref _role, nameof(Role), value); }

        [EditorSequence(1)]
        [EntityRelationship(DeleteAction.Cascade)]
        public DashboardLink Dashboard { get=> GetValue(ref _dashboard, nameof(Dashboard)); set => SetValue(ref _dashboard, nameof(Dashboard), value); }
    }
}
