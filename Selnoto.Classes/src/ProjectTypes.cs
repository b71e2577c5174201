/*
 * Defines ProjectType, a record with a unique code, a description, a required job type, a required
 * default flag and an optional digital form. ProjectTypeLink refers to a ProjectType by ID, which
 * is picked through a code popup, and exposes its own Code, Description and Type properties. Every
 * setter returns early when the value is unchanged. Otherwise it stores the new value and raises
 * OnPropertyChanged with the old and new values. Strings are compared ordinally, so changing only
 * the letter case counts as a change.
 */
using System;
using System.ComponentModel;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class ProjectType : Entity, IRemotable, IPersistent, ILicense<ProjectManagementLicense>
    {
        /// <summary>
        /// The unique-code editor is applied to this column, and it is shown first in editor order.
        /// </summary>
        [UniqueCodeEditor]
        [EditorSequence(1)]
        public string Code
        {
            get => GetValue<string>("Code");
            set
            {
                if (String.Equals(Code, value, StringComparison.Ordinal))
                    return;
                var oldValue = Code;
                SetValue<string>("Code", value);
                OnPropertyChanged("Code", oldValue, Code);
            }
        }

        [EditorSequence(2)]
        public string Description
        {
            get => GetValue<string>("Description");
            set
            {
                if (String.Equals(Description, value, StringComparison.Ordinal))
                    return;
                var oldValue = Description;
                SetValue<string>("Description", value);
                OnPropertyChanged("Description", oldValue, Description);
            }
        }

        [EditorSequence(3)]
        [RequiredColumn]
        public JobType Type
        {
            get => GetValue<JobType>("Type");
            set
            {
                // Enum values compare directly, so only a different member of JobType triggers
                // storage and notification.
                if (Type == value)
                    return;
                var oldValue = Type;
                SetValue<JobType>("Type", value);
                OnPropertyChanged("Type", oldValue, Type);
            }
        }

        /// <summary>
        /// Required column; nothing here stops several project types from holding true at once.
        /// </summary>
        [EditorSequence(4)]
        [RequiredColumn]
        public bool IsDefault
        {
            get => GetValue<bool>("IsDefault");
            set
            {
                if (IsDefault == value)
                    return;
                var oldValue = IsDefault;
                SetValue<bool>("IsDefault", value);
                OnPropertyChanged("IsDefault", oldValue, IsDefault);
            }
        }

        /// <summary>
        /// The relationship asks for SetNull when the referenced form is deleted, so this link is
        /// cleared rather than the project type being removed.
        /// </summary>
        [EntityRelationship(DeleteAction.SetNull)]
        public DigitalFormLink Form
        {
            get => GetValue<DigitalFormLink>("Form");
            set
            {
                if (Equals(Form, value))
                    return;
                var oldValue = Form;
                SetValue<DigitalFormLink>("Form", value);
                OnPropertyChanged("Form", oldValue, Form);
            }
        }
    }

    public class ProjectTypeLink : EntityLink<ProjectType>
    {
        /// <summary>
        /// The ID is chosen through a code popup listing ProjectType records; overriding it
        /// attaches that editor to the inherited link ID.
        /// </summary>
        [CodePopupEditor(typeof(ProjectType))]
        public override Guid ID
        {
            get => GetValue<Guid>("ID");
            set
            {
                // Guid values compare by value, so assigning the same ID again raises no
                // notification.
                if (ID == value)
                    return;
                var oldValue = ID;
                SetValue<Guid>("ID", value);
                OnPropertyChanged("ID", oldValue, ID);
            }
        }

        /// <summary>
        /// Code, Description and Type on the link are stored separately from the ProjectType
        /// entity, under keys of the same names.
        /// </summary>
        public string Code
        {
            get => GetValue<string>("Code");
            set
            {
                if (String.Equals(Code, value, StringComparison.Ordinal))
                    return;
                var oldValue = Code;
                SetValue<string>("Code", value);
                OnPropertyChanged("Code", oldValue, Code);
            }
        }

        public string Description
        {
            get => GetValue<string>("Description");
            set
            {
                if (String.Equals(Description, value, StringComparison.Ordinal))
                    return;
                var oldValue = Description;
                SetValue<string>("Description", value);
                OnPropertyChanged("Description", oldValue, Description);
            }
        }

        public JobType Type
        {
            get => GetValue<JobType>("Type");
            set
            {
                if (Type == value)
                    return;
                var oldValue = Type;
                SetValue<JobType>("Type", value);
                OnPropertyChanged("Type", oldValue, Type);
            }
        }
    }
}
