/*
 * Describes a job role as a persisted, remotable entity with a unique code, a name, five free-text
 * standards and org-chart settings. It is marked for user tracking with the Employee type. Every
 * property follows the same setter pattern: return early on an equal value, capture the old value
 * through the getter, store through SetValue, then raise OnPropertyChanged with the old and new
 * values. OrgChart uses OrgChartSettings with RoleLink, which matches the IOrgChart<RoleLink>
 * interface.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking(typeof(Employee))]
    public class Role : Entity, IRemotable, IPersistent, ILicense<CoreLicense>, IExportable, IImportable, IOrgChart<RoleLink>
    {
        #region Local Properties

        /// <summary>
        /// The code uses a unique-code editor that is visible and enabled by default; comparison is
        /// ordinal, so changing only the case of a code is a real change.
        /// </summary>
        private string _code;
        [EditorSequence(1)]
        [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        public string Code
        {
            get => GetValue(ref _code, nameof(Code));
            set
            {
                if (string.Equals(_code, value, StringComparison.Ordinal)) return;
                var orig = Code;
                SetValue(ref _code, nameof(Code), value);
                OnPropertyChanged(nameof(Code), orig, Code);
            }
        }

        private string _name;
        [EditorSequence(2)]
        [TextBoxEditor()]
        public string Name
        {
            get => GetValue(ref _name, nameof(Name));
            set
            {
                if (string.Equals(_name, value, StringComparison.Ordinal)) return;
                var orig = Name;
                SetValue(ref _name, nameof(Name), value);
                OnPropertyChanged(nameof(Name), orig, Name);
            }
        }

        /// <summary>
        /// Description and the four fields after it form the Standards group of memo editors,
        /// placed by their sequence numbers within that group.
        /// </summary>
        private string _description;
        [MemoEditor()]
        [EditorSequence("Standards", 1)]
        public string Description
        {
            get => GetValue(ref _description, nameof(Description));
            set
            {
                if (string.Equals(_description, value, StringComparison.Ordinal)) return;
                var orig = Description;
                SetValue(ref _description, nameof(Description), value);
                OnPropertyChanged(nameof(Description), orig, Description);
            }
        }

        /// <summary>
        /// Because these memo texts are compared ordinally, a case change or added trailing space
        /// counts as an edit and raises a change.
        /// </summary>
        private string _jobKnowledge;
        [MemoEditor()]
        [EditorSequence("Standards", 2)]
        public string JobKnowledge
        {
            get => GetValue(ref _jobKnowledge, nameof(JobKnowledge));
            set
            {
                if (string.Equals(_jobKnowledge, value, StringComparison.Ordinal)) return;
                var orig = JobKnowledge;
                SetValue(ref _jobKnowledge, nameof(JobKnowledge), value);
                OnPropertyChanged(nameof(JobKnowledge), orig, JobKnowledge);
            }
        }

        private string _workQuality;
        [MemoEditor()]
        [EditorSequence("Standards", 3)]
        public string WorkQuality
        {
            get => GetValue(ref _workQuality, nameof(WorkQuality));
            set
            {
                if (string.Equals(_workQuality, value, StringComparison.Ordinal)) return;
                var orig = WorkQuality;
                SetValue(ref _workQuality, nameof(WorkQuality), value);
                OnPropertyChanged(nameof(WorkQuality), orig, WorkQuality);
            }
        }

        private string _productivity;
        [MemoEditor()]
        [EditorSequence("Standards", 3)]
        public string Productivity
        {
            get => GetValue(ref _productivity, nameof(Productivity));
            set
            {
                if (string.Equals(_productivity, value, StringComparison.Ordinal)) return;
                var orig = Productivity;
                SetValue(ref _productivity, nameof(Productivity), value);
                OnPropertyChanged(nameof(Productivity), orig, Productivity);
            }
        }

        private string _relationships;
        [MemoEditor()]
        [EditorSequence("Standards", 4)]
        public string Relationships
        {
            get => GetValue(ref _relationships, nameof(Relationships));
            set
            {
                if (string.Equals(_relationships, value, StringComparison.Ordinal)) return;
                var orig = Relationships;
                SetValue(ref _relationships, nameof(Relationships), value);
                OnPropertyChanged(nameof(Relationships), orig, Relationships);
            }
        }

        /// <summary>
        /// The settings are held as one enclosed value. Equals decides whether a new settings
        /// object replaces the old one, and the change is raised under the single OrgChart name.
        /// </summary>
        private OrgChartSettings<RoleLink> _orgChart;
        public OrgChartSettings<RoleLink> OrgChart
        {
            get => GetValue(ref _orgChart, nameof(OrgChart));
            set
            {
                if (Equals(_orgChart, value)) return;
                var orig = OrgChart;
                SetValue(ref _orgChart, nameof(OrgChart), value);
                OnPropertyChanged(nameof(OrgChart), orig, OrgChart);
            }
        }
        #endregion

        /// <summary>
        /// Shows the role by its name: it returns the Name getter's value as it is, with no
        /// fallback to Code when the name is empty.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }

}
