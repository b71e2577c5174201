/*
 * Describes a kit: a unique Code, a Description, the cost sheet section it belongs to, an Active
 * flag and a managed Problem, tracked for users under Quote and licensed with quotes management.
 * Each setter returns early on an unchanged value, and otherwise stores the value and raises
 * OnPropertyChanged with the old and new values. New kits begin active, and the old Issues text
 * stays declared, but any use of it in code is a compile error.
 */
using System;

namespace Selnoto.Classes
{
    using ObmeLor.Core;

    [UserTracking(typeof(Quote))]
    public class Kit : Entity, IKit, IRemotable, IPersistent, IIssues, ILicense<QuotesManagementLicense>, IProblems<ManagedProblem>
    {

        [EditorSequence(1)]
        [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        public string Code
        {
            get { return GetValue<string>(nameof(Code)); }
            set
            {
                if (string.Equals(Code, value, StringComparison.Ordinal)) return;
                var __oldvalue = Code;
                SetValue(nameof(Code), value);
                OnPropertyChanged(nameof(Code), __oldvalue, Code);
            }
        }

        [EditorSequence(2)]
        [TextBoxEditor]
        public string Description
        {
            get { return GetValue<string>(nameof(Description)); }
            set
            {
                if (string.Equals(Description, value, StringComparison.Ordinal)) return;
                var __oldvalue = Description;
                SetValue(nameof(Description), value);
                OnPropertyChanged(nameof(Description), __oldvalue, Description);
            }

        }

        /// <summary>
        /// Section is compared with Equals, so what counts as unchanged depends on how
        /// CostSheetSectionLink defines equality.
        /// </summary>
        [EditorSequence(3)]
        public CostSheetSectionLink Section
        {
            get { return GetValue<CostSheetSectionLink>(nameof(Section)); }
            set
            {
                if (Equals(Section, value)) return;
                var __oldvalue = Section;
                SetValue(nameof(Section), value);
                OnPropertyChanged(nameof(Section), __oldvalue, Section);
            }
        }
        [EditorSequence(4)]
        public bool Active
        {
            get { return GetValue<bool>(nameof(Active)); }
            set
            {
                if (Active == value) return;
                var __oldvalue = Active;
                SetValue(nameof(Active), value);
                OnPropertyChanged(nameof(Active), __oldvalue, Active);
            }
        }

        /// <summary>
        /// The assignment goes through the Active setter, so unless the stored value already reads
        /// true, it is stored and a change is raised during construction.
        /// </summary>
        public Kit()
        {
            this.Active = true;
        }

        /// <summary>
        /// Obsolete with error set to true, so reading or writing Issues from C# fails to compile;
        /// it also carries NullEditor, and Problem takes its place.
        /// </summary>
        [NullEditor, Obsolete("Replaced with Problem", true)]
        public string Issues
        {
            get => GetValue<string>(nameof(Issues));
            set
            {
                if (string.Equals(Issues, value, StringComparison.Ordinal)) return;
                var __oldvalue = Issues;
                SetValue(nameof(Issues), value);
                OnPropertyChanged(nameof(Issues), __oldvalue, Issues);
            }
        }

        [EditorSequence("Issues", 1)]
        public ManagedProblem? Problem
        {
            get => GetValue<ManagedProblem?>();
            set
            {
                if (Equals(Problem, value)) return;
                var __oldvalue = Problem;
                SetValue(nameof(Problem), value);
                OnPropertyChanged(nameof(Problem), __oldvalue, Problem);
            }
        }

        /// <summary>
        /// Formats as Code, a colon and Description, so Code "K1" with Description "Frame" gives
        /// "K1: Frame", and a null Description leaves "K1: ".
        /// </summary>
        public override string ToString()
        {
            return $"{Code}: {Description}";
        }
    }
}
