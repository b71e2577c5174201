/*
 * Named CSS style record holding a unique code, a description and the stylesheet text, edited in
 * that order. It can be exported and imported, and it requires the web access license.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Provide a generic class for defining a CSS style for web based services
    /// </summary>
    public class WebStyle : Entity, IRemotable, IPersistent, ILicense<WebAccessLicense>, IExportable, IImportable, ISecure
    {
        private string code;
        private string description;
        private string style;

        /// <summary>
        /// All three strings start empty rather than null, so a new style shows an empty code and
        /// empty text.
        /// </summary>
        public WebStyle()
        {
            style = "";
            description = "";
            code = "";
        }
        
        [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        [EditorSequence(1)]
        public string Code
        {
            get => GetValue(ref code);
            set => SetValue(ref code, value);
        }

        [TextBoxEditor]
        [EditorSequence(2)]
        public string Description
        {
            get => GetValue(ref description);
            set => SetValue(ref description, value);
        }
        
        /// <summary>
        /// Holds raw CSS text, edited with CSS syntax support.
        /// </summary>
        [ScriptEditor(SyntaxLanguage.CSS)]
        [EditorSequence(3)]
        public string Style
        {
            get => GetValue(ref style);
            set => SetValue(ref style, value);
        }

        /// <summary>
        /// Displays the style by its code alone.
        /// </summary>
        public override string ToString()
        {
            return Code;
        }
    }
}
