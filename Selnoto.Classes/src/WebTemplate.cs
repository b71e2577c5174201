/*
 * Mustache text template for web services, identified by a data model and a slug. A visible flag
 * and a hidden root-URL flag sit alongside them, and the root-URL flag decides whether the
 * template's path carries a "v1/" prefix.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Provide a generic class for defining a text template for web based services
    /// </summary>
    public class WebTemplate: Entity, IRemotable, IPersistent, ILicense<WebAccessLicense>, IExportable, IImportable, ISecure
    {
        private string dataModel;
        private string slug;
        private string description;
        private string template;
        private bool visible;
        private bool rootURL;

        /// <summary>
        /// Only template and slug are set here; dataModel and description stay null until assigned.
        /// </summary>
        public WebTemplate()
        {
            template = "";
            slug = "";

        }
        
        [TextBoxEditor]
        [EditorSequence(1)]
        public string DataModel
        {
            get => GetValue(ref dataModel);
            set => SetValue(ref dataModel, value);
        }

        [TextBoxEditor]
        [EditorSequence(2)]
        public string Slug
        {
            get => GetValue(ref slug);
            set => SetValue(ref slug, value);
        }

        [TextBoxEditor]
        [EditorSequence(3)]
        public string Description
        {
            get => GetValue(ref description);
            set => SetValue(ref description, value);
        }
        
        [ScriptEditor(SyntaxLanguage.Mustache)]
        [EditorSequence(4)]
        public string Template
        {
            get => GetValue(ref template);
            set => SetValue(ref template, value);
        }

        [CheckBoxEditor]
        [EditorSequence(5)]
        public bool Visible
        {
            get => GetValue(ref visible);
            set => SetValue(ref visible, value);
        }
        
        /// <summary>
        /// Shares editor sequence 5 with Visible and is hidden from the editor.
        /// </summary>
        [CheckBoxEditor(Visible = ObmeLor.Core.Visible.Hidden)]
        [EditorSequence(5)]
        public bool RootURL
        {
            get => GetValue(ref rootURL);
            set => SetValue(ref rootURL, value);
        }

        public override string ToString()
        {
            // Builds the template's path. With DataModel "jobs" and Slug "list", it gives
            // "jobs/list" when RootURL is set and "v1/jobs/list" otherwise. A null DataModel
            // concatenates as empty, giving "v1//list".
            return RootURL ? "" + DataModel + "/" + Slug : "v1/" + DataModel + "/" + Slug;
        }
    }
}
