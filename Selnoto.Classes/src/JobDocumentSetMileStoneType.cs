/*
 * Defines the kinds of milestone a document set can have, both as a persistent, remotable entity
 * and as a link that carries a read-only copy of its fields. Access follows job document rights:
 * EntitySecurity names CanView<JobDocument> for the first slot and CanEdit<JobDocument> for the
 * other two. Sequence comes with ISequenceable and has no visible editor. The link's Code,
 * Description, SiteVisible and Sequence mirror the entity's properties under the same names, with
 * read-only editors.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [EntitySecurity(typeof(CanView<JobDocument>), typeof(CanEdit<JobDocument>), typeof(CanEdit<JobDocument>))]
    public class JobDocumentSetMileStoneType : Entity, IRemotable, IPersistent, ILicense<ProjectManagementLicense>,
        IJobDocumentSetMileStoneType, ISequenceable
    {
        [UniqueCodeEditor]
        [EditorSequence(1)]
        public string Code { get => _Code; set => SetProperty(ref _Code, value); }
        private string _Code;

        [TextBoxEditor]
        [EditorSequence(2)]
        public string Description { get => _Description; set => SetProperty(ref _Description, value); }
        private string _Description;

        [CheckBoxEditor]
        [EditorSequence(3)]
        public bool SiteVisible { get => _SiteVisible; set => SetProperty(ref _SiteVisible, value); }
        private bool _SiteVisible;

        [NullEditor]
        public long Sequence { get => _Sequence; set => SetProperty(ref _Sequence, value); }
        private long _Sequence;
        
    }

    public class JobDocumentSetMileStoneTypelink : EntityLink<JobDocumentSetMileStoneType>, IJobDocumentSetMileStoneType
    {
        [LookupEditor(typeof(JobDocumentSetMileStoneType))]
        public override Guid ID { get => GetValue<Guid>(); set => SetValue(value); }
        [EditorSequence(1)]
        [CodeEditor(Editable = Editable.ReadOnly)]
        public string Code { get => _Code; set => SetProperty(ref _Code, value); }
        private string _Code;

        [EditorSequence(2)]
        [TextBoxEditor(Editable = Editable.ReadOnly)]
        public string Description { get => _Description; set => SetProperty(ref _Description, value); }
        private string _Description;
        
        [EditorSequence(3)]
        [CheckBoxEditor(Editable = Editable.ReadOnly)]
        public bool SiteVisible { get => _SiteVisible; set => SetProperty(ref _SiteVisible, value); }
        private bool _SiteVisible;

        [NullEditor]
        public long Sequence { get => _Sequence; set => SetProperty(ref _Sequence, value); }
        private long _Sequence;
    }
    
}
