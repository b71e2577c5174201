/*
 * Persisted record that ties a unique code to a document. It uses the document permissions and
 * needs the web access license.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Deleting needs document edit rights rather than a separate delete permission.
    /// </summary>
    [EntitySecurity(CanView = typeof(CanView<ObmeLor.Core.Document>), CanEdit = typeof(CanEdit<ObmeLor.Core.Document>), CanDelete = typeof(CanEdit<ObmeLor.Core.Document>))]
    public class WebDocument : Entity, IPersistent, IRemotable, ILicense<WebAccessLicense>, ISecure
    {
        private string code;
        private DocumentLink document;

        [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        [EditorSequence(1)]
        public string Code
        {
            get => GetValue(ref code);
            set => SetValue(ref code, value);
        }

        /// <summary>
        /// Deleting the document deletes this record as well.
        /// </summary>
        [EntityRelationship(DeleteAction.Cascade)]
        [EditorSequence(2)]
        public DocumentLink Document
        {
            get => GetValue(ref document);
            set => SetValue(ref document, value);
        }
    }
}
