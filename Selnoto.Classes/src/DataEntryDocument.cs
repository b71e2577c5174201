/*
 * Records a document filed under a data-entry tag, together with the employee, a note, a related
 * entity ID, an archive time, a raw thumbnail and a problem record. Access follows the
 * DataEntryTag view and edit permissions rather than permissions of its own.
 * DataEntryTagLookupGenerator offers as choices the persistent entity types that implement
 * IDataEntryInstance, keyed by full entity name.
 */
using System;
using System.Linq;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    [EntitySecurity(typeof(CanView<DataEntryTag>), typeof(CanEdit<DataEntryTag>), typeof(CanEdit<DataEntryTag>))]
    public class DataEntryDocument : Entity, IRemotable, IPersistent, ILicense<DataEntryLicense>, IProblems<ManagedProblem> 
    {
        private DocumentLink _document;
        private DataEntryTagLink _tag;
        private EmployeeLink _employee;
        private String _note;
        private Guid _entityId;
        private DateTime _archived;
        private byte[] _thumbnail;
        private ManagedProblem _problem;

        public DataEntryDocument()
        {
            // Archived starts at DateTime.MinValue, set on the field directly instead of through
            // the setter.
            _archived = DateTime.MinValue;
        }

        [EditorSequence(1)]
        public DocumentLink Document { get => GetValue(ref _document, nameof(Document)); set => SetValue(ref _document, nameof(Document), value); }
        
        [EditorSequence(2)]
        public DataEntryTagLink Tag { get => GetValue(ref _tag, nameof(Tag)); set => SetValue(ref _tag, nameof(Tag), value); }

        [EditorSequence(3)]
        public EmployeeLink Employee { get => GetValue(ref _employee, nameof(Employee)); set => SetValue(ref _employee, nameof(Employee), value); }

        [EditorSequence(4)]
        [MemoEditor]
        public String Note { get => GetValue(ref _note, nameof(Note)); set => SetValue(ref _note, nameof(Note), value); }

        [NullEditor]
        public Guid EntityID { get => GetValue(ref _entityId, nameof(EntityID)); set => SetValue(ref _entityId, nameof(EntityID), value); }

        [NullEditor]
        public DateTime Archived { get => GetValue(ref _archived, nameof(Archived)); set => SetValue(ref _archived, nameof(Archived), value); }
        
        [NullEditor]
        public byte[] Thumbnail { get => GetValue(ref _thumbnail, nameof(Thumbnail)); set => SetValue(ref _thumbnail, nameof(Thumbnail), value); }
        
        [EditorSequence("Issues", 1)]
        public ManagedProblem Problem { get => GetValue(ref _problem, nameof(Problem)); set => SetValue(ref _problem, nameof(Problem), value); }

    }

    public class DataEntryTagLookupGenerator: LookupGenerator<object>
    {
        public DataEntryTagLookupGenerator(object[] items): base(items)
        {
            // Keeps types that derive from Entity and implement both IDataEntryInstance and
            // IPersistent. They are ordered by the text after the last dot of the entity name, so
            // "X.Zeta.Alpha" sorts as "Alpha" and comes ahead of "A.Beta".
            foreach (var type in (from x in CoreUtils.Entities where x.IsSubclassOf(typeof(Entity)) && CoreUtils.HasInterface<IDataEntryInstance>(x) && CoreUtils.Contains(x.GetInterfaces(), typeof(IPersistent)) select x).OrderBy(x => CoreUtils.EntityName(x).Split('.').Last()).ToArray())
            {
                // The key is the full entity name and the label is the type's caption.
                AddValue(CoreUtils.EntityName(type), CoreUtils.GetCaption(type, true));
            }
        }
    }
}
