/*
 * Join record that pairs one Team with one Employee; Employee and Team keep their links in private
 * fields through GetValue and SetValue, and the obsolete EmployeeLink and TeamLink aliases read
 * through to them.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Each record pairs one employee with one team, and changes are tracked under Employee.
    /// </summary>
    [UserTracking(typeof(Employee))]
    public class EmployeeTeam : Entity, IPersistent, IRemotable, IManyToMany<Team, Employee>, ILicense<CoreLicense>, IExportable, IImportable
    {
        private EmployeeLink fEmployee;
        private TeamLink fTeam;

        [EntityRelationship(DeleteAction.Cascade)]
        public EmployeeLink Employee { get => GetValue(ref fEmployee); set => SetValue(ref fEmployee, value); }
        
        /// <summary>
        /// This getter returns Employee, so code that still reads EmployeeLink gets the same link
        /// object.
        /// </summary>
        [Obsolete("Replaced by Employee")]
        [ObsoleteProperty(nameof(Employee))]
        public EmployeeLink EmployeeLink { get => Employee; set => OnPropertyChanged(nameof(EmployeeLink), EmployeeLink, value); }
        
        [EntityRelationship(DeleteAction.Cascade)]
        public TeamLink Team { get => GetValue(ref fTeam); set => SetValue(ref fTeam, value); }
        
        /// <summary>
        /// Like EmployeeLink, this alias reads through to Team.
        /// </summary>
        [Obsolete("Replaced by Team")]
        [ObsoleteProperty(nameof(Team))]
        public TeamLink TeamLink { get => Team; set => OnPropertyChanged(nameof(TeamLink), TeamLink, value); }
    }
}
