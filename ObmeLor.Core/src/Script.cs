/*
 * Stores a script whose Code is seeded with a C# source template chosen by its ScriptType, plus an
 * attribute that decides how a type is named for user tracking. Section holds a dotted type name;
 * NameSpace and EntityName split it so the templates can import the namespace and declare members
 * typed to the entity. When ScriptType changes, DoPropertyChanged asks IsDefault whether Code
 * still equals the old type's template, and only then swaps in the new type's template, leaving
 * edited code in place. TrackingName and TrackingType resolve a type through its
 * UserTrackingAttribute, following Parent links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Serialization;

namespace ObmeLor.Core
{
    /// <summary>
    /// With tracking disabled here, TrackingName and TrackingType both return null for Script.
    /// </summary>
    [UserTracking(false)]
    public class Script : Entity, IRemotable, IPersistent, ILicense<CoreLicense>
    {
        private string _section;
        private ScriptType _scriptType;

        [ComboLookupEditor(typeof(PropertyClassLookups))]
        [EditorSequence(1)]
        public string Section
        {
            get => _section;
            set
            {
                if (String.Equals(_section, value, StringComparison.Ordinal)) return;
                var before = Section;
                _section = value;
                var after = Section;
                OnPropertyChanged(nameof(Section), before, after);
            }
        }

        /// <summary>
        /// Starts as an empty string rather than null, so the Code.Equals calls in IsDefault have
        /// an instance to call on before any code is set.
        /// </summary>
        private string _code = "";

        [EnumLookupEditor(typeof(ScriptType), Visible = Visible.Default)]
        [EditorSequence(2)]
        public ScriptType ScriptType
        {
            get => _scriptType;
            set
            {
                if (_scriptType == value) return;
                var before = ScriptType;
                _scriptType = value;
                var after = ScriptType;
                OnPropertyChanged(nameof(ScriptType), before, after);
            }
        }

        [ScriptEditor(SyntaxLanguage.CSharp)]
        [EditorSequence(3)]
        public string Code
        {
            get => _code;
            set
            {
                if (String.Equals(_code, value, StringComparison.Ordinal)) return;
                var before = Code;
                _code = value;
                var after = Code;
                OnPropertyChanged(nameof(Code), before, after);
            }
        }

        /// <summary>
        /// Drops the last dotted segment: "ObmeLor.Core.Location" splits into three parts, and
        /// reversing, skipping one and reversing again leaves "ObmeLor.Core". A Section without a
        /// dot yields "", as does a blank Section.
        /// </summary>
        private string NameSpace()
        {
            if (!String.IsNullOrWhiteSpace(Section))
            {
                return String.Join(".",
                    Section.Split('.').Reverse().Skip(1).Reverse());
            }
            return "";
        }

        /// <summary>
        /// Takes the last dotted segment, so "ObmeLor.Core.Location" gives "Location" and a Section
        /// without a dot is returned whole.
        /// </summary>
        private string EntityName()
        {
            if (!String.IsNullOrWhiteSpace(Section))
            {
                return Section.Split(".").Last();
            }
            return "";
        }

        /// <summary>
        /// The only template that does not use Section, so it stays the same when Section changes.
        /// </summary>
        private String RowStyleTemplate()
        {
            return
                "using System;\r\nusing System.Collections.Generic;\r\nusing System.Linq;\r\nusing System.Runtime;\r\nusing System.Windows;\r\nusing System.Windows.Media;\r\nusing ObmeLor.Core;\r\nusing Selnoto.Classes;\r\n\r\npublic class Module\r\n{\r\n\r\n    public CoreRow Row { get; set; }\r\n    public String Column { get; set; }\r\n\r\n    public Brush Background { get; set; }\r\n    public Brush Foreground { get; set; }\r\n    public FontStyle Style { get; set; }\r\n    public FontWeight Weight { get; set; }\r\n\r\n    public bool Execute()\r\n    {\r\n        return true;\r\n    }\r\n\r\n}";
        }

        /// <summary>
        /// Used for BeforeQuery; exposes a Store and a Filter typed to the entity named by Section.
        /// </summary>
        private string FilterTemplate()
        {
            return
                "using System;\r\nusing System.Collections.Generic;\r\nusing System.Linq;\r\nusing System.Runtime;\r\nusing ObmeLor.Core;\r\nusing ObmeLor.Database;\r\nusing ObmeLor.Logging;\r\nusing " +
                NameSpace() + ";\r\n\r\npublic class Module\r\n{\r\n\r\n    public Store<" +
                EntityName() + "> Store { get; set; }\r\n    public Filter<" + EntityName() + "> Filter { get; set; }\r\n\r\n    public bool Execute()\r\n    {\r\n        return true;\r\n    }\r\n\r\n}";
        }

        /// <summary>
        /// Used for AfterQuery; the table property is the entity name plus "s", so Section
        /// "ObmeLor.Core.Location" gives a CoreTable named Locations, looped with a CoreRow
        /// variable named Location.
        /// </summary>
        private string CoreTableTemplate()
        {
            return
                "using System;\r\nusing System.Collections.Generic;\r\nusing System.Linq;\r\nusing System.Runtime;\r\nusing ObmeLor.Core;\r\nusing ObmeLor.Database;\r\nusing ObmeLor.Logging;\r\nusing " +
                NameSpace() + ";\r\n\r\npublic class Module\r\n{\r\n\r\n    public Store<" +
                EntityName() + "> Store { get; set; }\r\n    public CoreTable " + EntityName() +
                "s { get; set; }\r\n\r\n    public bool Execute()\r\n    {\r\n        foreach (CoreRow " +
                EntityName() + " in " + EntityName() +
                "s.Rows)\r\n        {\r\n        }\r\n        return true;\r\n    }\r\n\r\n}";
        }

        /// <summary>
        /// Shared by the five load, save and delete script types; the loop walks an IEnumerable of
        /// the entity, named the same way as in the CoreTable template.
        /// </summary>
        private string EntityTemplate()
        {
            return 
                "using System;\r\nusing System.Collections.Generic;\r\nusing System.Linq;\r\nusing System.Runtime;\r\nusing ObmeLor.Core;\r\nusing ObmeLor.Database;\r\nusing ObmeLor.Logging;\r\nusing " +
                NameSpace() + ";\r\n\r\npublic class Module\r\n{\r\n\r\n    public Store<" +
                EntityName() + "> Store { get; set; }\r\n    public IEnumerable<" + EntityName() + "> " + EntityName() + "s { get; set; }\r\n\r\n    public bool Execute()\r\n    {\r\n        foreach (" + EntityName() + " " + EntityName() + " in " + EntityName() + "s)\r\n        {\r\n        }\r\n        return true;\r\n    }\r\n\r\n}";
        }

        /// <summary>
        /// Fallback for any ScriptType not matched in IsDefault or DoPropertyChanged; its Execute
        /// throws until the body is replaced.
        /// </summary>
        private string GeneralTemplate()
        {
            return 
                "using System;\r\nusing System.Collections.Generic;\r\nusing System.Linq;\r\nusing System.Runtime;\r\nusing ObmeLor.Core;\r\nusing ObmeLor.Database;\r\nusing ObmeLor.Logging;using " + NameSpace() + ";\r\n\r\npublic class Module\r\n{\r\n\r\n    public Object Data { get; set; }\r\n\r\n    public bool Execute()\r\n    {\r\n        throw new Exception(\"Not Implemented\");\r\n        return true;\r\n    }\r\n\r\n}";
        }

        /// <summary>
        /// Treats Code as untouched only when it equals a freshly built template exactly. Since
        /// templates embed Section, changing Section after a template was inserted makes the match
        /// fail and the code is then kept like user code, as is any edit, even added whitespace.
        /// For None, blank or whitespace-only code counts as default.
        /// </summary>
        private bool IsDefault(ScriptType type)
        {
            if (type.Equals(ScriptType.None))
                return string.IsNullOrWhiteSpace(Code);
            if (type.Equals(ScriptType.RowStyle))
                return Code.Equals(RowStyleTemplate());
            if (type.Equals(ScriptType.BeforeQuery))
                return Code.Equals(FilterTemplate());
            if (type.Equals(ScriptType.AfterQuery))
                return Code.Equals(CoreTableTemplate());
            if (type.Equals(ScriptType.AfterLoad))
                return Code.Equals(EntityTemplate());
            if (type.Equals(ScriptType.BeforeSave))
                return Code.Equals(EntityTemplate());
            if (type.Equals(ScriptType.AfterSave))
                return Code.Equals(EntityTemplate());
            if (type.Equals(ScriptType.BeforeDelete))
                return Code.Equals(EntityTemplate());
            if (type.Equals(ScriptType.AfterDelete))
                return Code.Equals(EntityTemplate());
            return Code.Equals(GeneralTemplate());
        }

        /// <summary>
        /// Runs the base handling first, then reacts only to ScriptType changes; before holds the
        /// previous type, which decides whether Code may be replaced.
        /// </summary>
        protected override void DoPropertyChanged(string name, object before, object after)
        {
            base.DoPropertyChanged(name, before, after);
            if (name.Equals(nameof(ScriptType)) && IsDefault((ScriptType)before))
            {
                // The mapping matches IsDefault branch for branch, so an untouched template
                // follows the type: switching RowStyle to BeforeQuery with the row-style template
                // still in Code installs the filter template, and switching back restores the
                // row-style one. A null new value clears Code like None.
                if (after == null || after.Equals(ScriptType.None))
                    Code = "";
                else if (after.Equals(ScriptType.RowStyle))
                    Code = RowStyleTemplate();
                else if (after.Equals(ScriptType.BeforeQuery))
                    Code = FilterTemplate();
                else if (after.Equals(ScriptType.AfterQuery))
                    Code = CoreTableTemplate();
                else if (after.Equals(ScriptType.AfterLoad)
                         || after.Equals(ScriptType.BeforeSave)
                         || after.Equals(ScriptType.AfterSave)
                         || after.Equals(ScriptType.BeforeDelete)
                         || after.Equals(ScriptType.AfterDelete))
                    Code = EntityTemplate();
                else
                    Code = GeneralTemplate();
            }

        }
    }
    
    /// <summary>
    /// Marks a type for user tracking in one of three ways: enabled or disabled, delegated to a
    /// parent type, or renamed by an alias. Each constructor sets all three properties.
    /// </summary>
    public class UserTrackingAttribute : Attribute
    {

        public UserTrackingAttribute(bool enabled)
        {
            this.Enabled = enabled;
            this.Parent = null;
            this.Alias = "";
        }

        public UserTrackingAttribute(Type parent)
        {
            Enabled = true;
            this.Parent = parent;
            this.Alias = "";
        }

        public UserTrackingAttribute(string alias)
        {
            Enabled = true;
            this.Parent = null;
            this.Alias = alias;
        }

        public bool Enabled { get; }
        public Type Parent { get; }

        public string Alias { get; }

        /// <summary>
        /// Resolution order: no attribute gives the type's own name, a disabled attribute gives
        /// null, a Parent passes the lookup on to that type, and otherwise Alias is returned, so
        /// [UserTracking(true)] yields "".
        /// </summary>
        public static string? TrackingName(Type type)
        {
            UserTrackingAttribute? attr = type.GetCustomAttribute<UserTrackingAttribute>();
            if (attr == null)
            {
                return type.Name;
            }

            if (!attr.Enabled)
            {
                return null;
            }

            if (attr.Parent != null)
            {
                return TrackingName(attr.Parent);
            }

            return attr.Alias;
        }
        
        /// <summary>
        /// Same order as TrackingName but yields a Type: the type itself with no attribute, null
        /// when disabled, the resolved parent type when Parent is set, and otherwise the type
        /// itself.
        /// </summary>
        public static Type? TrackingType(Type type)
        {
            UserTrackingAttribute? attr = type.GetCustomAttribute<UserTrackingAttribute>();
            if (attr == null)
            {
                return type;
            }

            if (!attr.Enabled)
            {
                return null;
            }

            if (attr.Parent != null)
            {
                return TrackingType(attr.Parent);
            }

            return type;
        }

    }
}
