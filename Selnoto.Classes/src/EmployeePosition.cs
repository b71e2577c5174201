/*
 * Defines a position with a unique code, a description, and org chart settings typed on
 * EmployeePositionLink. It is licensed under HumanResourcesLicense and captioned "Position". Code
 * and description come first and second in the editor. Each setter returns early for an equal
 * value, and otherwise stores through SetValue and notifies with the old and new values.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking(typeof(Employee))]
    [Caption("Position")]
    public class EmployeePosition : Entity, IPersistent, IRemotable, IOrgChart<EmployeePositionLink>, ILicense<HumanResourcesLicense>, IExportable, IImportable, IMergeable {

        private String fCode = null;
        [EditorSequence(1)]
        [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        public string Code
        {
            get
            {
                return GetValue(ref fCode, "Code");
            }
            set
            {
                // Ordinal comparison, so "MGR" and "mgr" are distinct codes.
                if (String.Equals(fCode, value, StringComparison.Ordinal))
                    return;
                var oldValue = Code;
                SetValue(ref fCode, "Code", value);
                OnPropertyChanged("Code", oldValue, Code);
            }
        }

        private String fDescription = null;
        [EditorSequence(2)]
        [TextBoxEditor]
        public string Description
        {
            get
            {
                return GetValue(ref fDescription, "Description");
            }
            set
            {
                if (String.Equals(fDescription, value, StringComparison.Ordinal))
                    return;
                var oldValue = Description;
                SetValue(ref fDescription, "Description", value);
                OnPropertyChanged("Description", oldValue, Description);
            }
        }

        /// <summary>
        /// The settings are typed on EmployeePositionLink, the same type given to IOrgChart on the
        /// class.
        /// </summary>
        private OrgChartSettings<EmployeePositionLink> fOrgChart;
        public OrgChartSettings<EmployeePositionLink> OrgChart
        {
            get { return GetValue(ref fOrgChart, "OrgChart"); }
            set
            {
                // Two null settings compare equal and return early.
                if (Equals(fOrgChart, value))
                    return;
                var oldValue = OrgChart;
                SetValue(ref fOrgChart, "OrgChart", value);
                OnPropertyChanged("OrgChart", oldValue, OrgChart);
            }
        }
    }
}
