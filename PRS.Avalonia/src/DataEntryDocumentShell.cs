/*
 * Loads data-entry document records into shells that also satisfy IEntityDocumentShell. Each shell
 * exposes the linked document's ID and file name, a thumbnail, the tag, the employee, a note and
 * the creation time. All of these except ParentID are mapped columns read and written through Get
 * and Set.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public class DataEntryDocumentModel : CoreRepository<DataEntryDocumentModel, DataEntryDocumentShell, Selnoto.Classes.DataEntryDocument>
    {
        public DataEntryDocumentModel(IModelHost host, Func<Filter<DataEntryDocument>> baseFilter, Func<string>? filename = null) : base(host, baseFilter, filename)
        {
        }
    }
    
    public class DataEntryDocumentShell : Shell<DataEntryDocumentModel, DataEntryDocument>, IEntityDocumentShell
    {
        public Guid TagID
        {
            get => Get<Guid>();
            set => Set(value);
        }
        public string TagName
        {
            get => Get<string>();
            set => Set(value);
        }
        public Guid EmployeeID
        {
            get => Get<Guid>();
            set => Set(value);
        }
        public string Note
        {
            get => Get<string>();
            set => Set(value);
        }

        public DateTime Created
        {
            get => Get<DateTime>();
            set => Set(value);
        }

        /// <summary>
        /// ParentID is a plain auto-property with no mapping. It is not filled from the loaded row,
        /// and it stays Guid.Empty unless a caller assigns it.
        /// </summary>
        public Guid ParentID { get; set; }

        public Guid DocumentID
        {
            get => Get<Guid>();
            set => Set(value);
        }

        public string FileName
        {
            get => Get<string>();
            set => Set(value);
        }

        /// <summary>
        /// Thumbnail holds raw bytes taken from the entity's own Thumbnail column, not from the
        /// linked Document.
        /// </summary>
        public byte[] Thumbnail
        {
            get => Get<byte[]>();
            set => Set(value);
        }

        /// <summary>
        /// DocumentID and FileName come through the Document link, TagID and TagName through Tag,
        /// and EmployeeID through Employee. No TextSearchValues override is declared here.
        /// </summary>
        protected override void ConfigureColumns(ShellColumns<DataEntryDocumentModel, DataEntryDocument> columns)
        {
            columns.Map(nameof(DocumentID), x => x.Document.ID)
                    .Map(nameof(FileName), x=>x.Document.FileName)
                    .Map(nameof(Thumbnail), x => x.Thumbnail)
                    .Map(nameof(TagID), x => x.Tag.ID)
                    .Map(nameof(TagName), x => x.Tag.Name)
                    .Map(nameof(EmployeeID), x => x.Employee.ID)
                    .Map(nameof(Note), x => x.Note)
                    .Map(nameof(Created), x => x.Created)
                ;
        }
    }
}
