/*
 * Defines the security group entity, with a code, description and image, that SecurityToken rows
 * point to. Its ID is what Security matches group tokens against. Alongside it are a link type
 * that other entities use to reference a group and the lookup used to pick one.
 */
using System;
using ObmeLor.Clients;
using ObmeLor.Configuration;

namespace ObmeLor.Core
{
    [UserTracking(typeof(User))]
    public class SecurityGroup : Entity, IRemotable, IPersistent, IImportable, IExportable, ILicense<CoreLicense>
    {
        private string _code;
        private string _description;
        private ImageDocumentLink _image;
        
        [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        [EditorSequence(1)]
        public string Code
        {
            get => _code;
            set => SetProperty( ref _code, value );
        }

        [TextBoxEditor]
        [EditorSequence(2)]
        public string Description
        {
            get => _description;
            set => SetProperty( ref _description, value );
        }

        [EditorSequence(3)]
        public ImageDocumentLink Image => InitializeField(ref _image);

        public override string ToString()
        {
            // Shown as code and description joined by a colon and a space.
            return $"{Code}: {Description}";
        }
        
    }

    /// <summary>
    /// Stores the group's ID, chosen through a SecurityGroup lookup, with the code and description
    /// kept alongside for display; the description is hidden in the editor.
    /// </summary>
    public class SecurityGroupLink : EntityLink<SecurityGroup>
    {
        private Guid _id;
        [LookupEditor(typeof(SecurityGroup))]
        public override Guid ID { get => _id; set => SetProperty( ref _id, value ); }

        private string _code;
        
        [CodeEditor(Visible = Visible.Default)]
        public string Code { get => _code; set => SetProperty( ref _code, value ); }

        private string _description;
        
        [TextBoxEditor(Editable = Editable.Hidden)]
        public string Description { get => _description; set => SetProperty( ref _description, value ); }
    }

    public class SecurityGroupLookups : EntityLookup<SecurityGroup>
    {
        /// <summary>
        /// The lookup lists ID, code and description for all groups, unfiltered and sorted by code.
        /// </summary>
        public override Columns<SecurityGroup> DefineColumns()
        {
            return Columns.None<SecurityGroup>().Add(x => x.ID, x => x.Code, x => x.Description);
        }

        public override Filter<SecurityGroup> DefineFilter() => null;

        public override SortOrder<SecurityGroup> DefineSortOrder()
        {
            return new SortOrder<SecurityGroup>(x => x.Code);
        }
    }
}
