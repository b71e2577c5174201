using System;
using ObmeLor.Core;
using System.ComponentModel;
using ObmeLor.Configuration;

namespace ObmeLor.Core
{
    //The enums need to be here so that they can be accessed from the external scripts
    public delegate void OnAfterLoad(CancelEventArgs args);
    /// <summary>
    /// Handlers can cancel through CancelEventArgs.
    /// </summary>
    public delegate void OnBeforeLoad(CancelEventArgs args);
    public delegate void OnScriptEditorClickedEvent();
    
    /// <summary>
    /// Members take positional values. AfterLoad is obsolete but still holds its place, so removing
    /// it would renumber every member after it.
    /// </summary>
    public enum ScriptType
    {
        None,
        BeforeQuery,
        AfterQuery,
        [Obsolete]AfterLoad,
        BeforeSave,
        AfterSave,
        BeforeDelete,
        AfterDelete,
        RowStyle,
        Method, Data, Test, API, Notifications, Job, Library,
        SystemScript, SystemFilter, SystemColumns, SystemSort, SystemLookup, SystemMigration, Global,
        QueryBefore = BeforeQuery, QueryAfter = AfterQuery, SaveBefore = BeforeSave, SaveAfter = AfterSave,
        DeleteBefore = BeforeDelete, DeleteAfter = AfterDelete
    }

    public enum ScriptEditorType { Default, TemplateEditor, Script = Default, Button = Default, Custom = TemplateEditor, Additional_Scripts = TemplateEditor }

    /// <summary>
    /// IsEqualTo through Resembles are numbered 0 to 16 in order, so inserting a member renumbers
    /// everything after it. Not is fixed at 255, outside that run.
    /// </summary>
    public enum Operator
    {
        IsEqualTo,
        IsNotEqualTo,
        IsGreaterThan,
        IsGreaterThanOrEqualTo,
        IsLessThan,
        IsLessThanOrEqualTo,
        BeginsWith,
        Contains,
        EndsWith,
        InList,
        NotInList,
        InQuery,
        All,
        None,
        NotInQuery,
        Regex,
        Resembles,
        Not = 255,
        And, Or,
        Equal = IsEqualTo, Equals = IsEqualTo, EqualTo = IsEqualTo,
        NotEqual = IsNotEqualTo, NotEquals = IsNotEqualTo, NotEqualTo = IsNotEqualTo,
        Greater = IsGreaterThan, GreaterThan = IsGreaterThan, GreaterEquals = IsGreaterThanOrEqualTo, GreaterThanOrEqualTo = IsGreaterThanOrEqualTo,
        Less = IsLessThan, LessThan = IsLessThan, LessEquals = IsLessThanOrEqualTo, LessThanOrEqualTo = IsLessThanOrEqualTo,
        StartsWith = BeginsWith, In = InList, Includes = InList, NotIn = NotInList, AlwaysTrue = All, AlwaysFalse = None,
    }
    
    
    /// <summary>
    /// Note.  Any comments insert against a line needs to have at least 
    ///        one character before the double slash for it to work.
    /// </summary>
    [Obsolete]
    public enum QAAnswer
    {
        /// <summary>
        /// Default Comment.
        /// </summary>
        Comment,        // If you add a value in here then just take in mind the values in the query, inserted into the AnswerNum
        /// <summary>
        /// Choice Field
        /// </summary>
        Choice,
        /// <summary>
        /// Number Field
        /// </summary>
        Number,
        /// <summary>
        /// Text Field
        /// </summary>
        Text,
        /// <summary>
        /// Combo Field - Similar to choice but the values come form a specified list of values passed into 
        /// the combox.
        /// </summary>
        Combo,
    }
    /// <summary>
    /// Positional values. Add new members only at the end to keep existing numbers.
    /// </summary>
    public enum Platform
    {
        TimeBench,
        Wpf,
        DatabaseEngine,
        WebEngine,
        GPSEngine,
        SchedulerEngine,
        Server,
        LicensingEngine,
        Windows, Other, Auto, Email, Html, Pdf, Print, Spreadsheet, Word,
        Mobile = TimeBench, Desktop = Wpf, Service = Server, Web = WebEngine, Scheduler = SchedulerEngine
    }

    public enum Summary {
        None,
        Count,
        Sum,
        Disabled = None, Hide = None, Off = None, ReadOnly = None,
        Show = Sum
    }
    
    public enum SortDirection {
        Ascending,
        Descending,
        Forwards = Ascending
    }

    public enum UnderlineType
    {
        None,
        Single,
        Double
    }

    /// <summary>
    /// Positional values. Unspecified comes after every version, so adding a version ahead of it
    /// changes its number.
    /// </summary>
    public enum SyncfusionVersion
    {
        v16_3,
        v16_4,
        v17_1,
        v17_2,
        v17_4,
        v18_1,
        v18_4,
        v19_1,
        v19_3,
        v19_4,
        v20_1,
        v20_2,
        v20_3,
        v22_1,
        v23_1,
        v23_2,
        v25_2,
        v26_x,
        v29_x,
        v31_x,
        Unspecified,
        v18 = v18_4, Version_19 = v19_4, Version2024 = v26_x
    }
    
    public enum SyntaxLanguage { CSharp, XAML, HTML, CSS, Python, CS = CSharp, Mustache = HTML, CSHARP = CSharp, CSharpScript = CSharp, VBNet = XAML, Scriban = HTML }

    public enum Selection { All, Selected, None }

    public enum PullResultType {
        New,
        Linked,
        Updated,
        Import = New, Add = New, Pull = New, Link = Linked, Update = Updated, Refresh = Updated
    }

    public enum PostedStatus
    {
        NeverPosted,
        PostFailed,
        RequiresRepost,
        Posted,
        Ignored, ImportedChanges,
        NotPosted = NeverPosted, Error = PostFailed, Failed = PostFailed, Repost = RequiresRepost,
        RepostRequired = RequiresRepost, Success = Posted, PostedOK = Posted, Processed = Posted
    }

    public enum SerializationFormat
    {
        Json,
        Binary,
        JSON = Json
    }

    public enum TwoFactorAuthenticationType
    {
        Email,
        SMS,
        GoogleAuthenticator
    }
    
    /// <summary>
    /// Determines who the data is saved for.
    /// Some data, such as device layout, is saved per user, but some, such
    /// as standard sorts, are saved for everyone.
    /// </summary>
    public enum UserTrackingAction
    {
        /// <summary>
        /// Load data in a user-specific way.
        /// This means that only data the current user has saved
        /// will be loaded.
        /// E.g., loading a device's layout or preferences
        /// will only load the current user's preferences for the device
        /// </summary>
        Read,
        /// <summary>
        /// Save or delete data in a user-specific way.
        /// This means the data will only be visible to the current user.
        /// E.g., different users can have different layouts or preferences
        /// for the same device
        /// </summary>
        Write,
        Create = Write, QueryInsert = Write
    }

    /// <summary>
    /// Each button is a single bit. Bit 11 is not assigned.
    /// </summary>
    [Flags]
    public enum RichTextEditorButtons
    {
        None = 0,
        Bold = 1 << 0,
        Color = 1 << 1,
        Italic = 1 << 2,
        Underline = 1 << 3,
        Align = 1 << 4,
        Hyperlink = 1 << 5,
        Picture = 1 << 6,
        Table = 1 << 7,
        Zoom = 1 << 8,
        Font = 1 << 9,
        Lists = 1 << 10,
        Highlight = 1 << 12,
        ClearFormatting = 1 << 13,
        
        /// <summary>
        /// ~0 sets every bit, including ones that are unassigned, so All passes any flag test.
        /// </summary>
        All = ~0,
        /// <summary>
        /// 1 + 2 + 4 + 8 + 64 = 79.
        /// </summary>
        Simple = Bold | Color | Italic | Underline | Picture,
        /// <summary>
        /// Simple plus Font, Lists, Highlight and ClearFormatting: 79 + 512 + 1024 + 4096 + 8192 =
        /// 13903.
        /// </summary>
        Standard = Bold | Color | Italic | Underline | Picture | Font | Lists | Highlight | ClearFormatting
    }

    /// <summary>
    /// Controls whether a property is visible. Used to hide deprecated properties
    /// from UI and reports
    /// Only <code>Default</code> and <code>Optional</code> properties can be deserialised,
    /// any other instances of <code>Hidden</code> properties will have values lost when serialised/deserialised
    /// </summary>
    public enum Visible
    {
        /// <summary>
        /// The property is visible by default (and will generate columns/tabs in UI automatically)
        /// </summary>
        Default = 0, // can serialise
        /// <summary>
        /// The property is visible, but must be specifically included
        /// when columns/tabs are generated
        /// </summary>
        Optional = 1, // can serialise
        /// <summary>
        /// The property is not visible, and can only retrieved/updated via scripting
        /// </summary>
        Hidden = 2, // cannot serialise
        Always = Default, Auto = Default, Visible = Default, Show = Default, Normal = Default, Standard = Default, On = Default, ReadOnly = Default, Browse = Default,
        DontCare = Optional, Join = Optional, WhenEditing = Optional,
        Hide = Hidden, Invisible = Hidden, Never = Hidden, No = Hidden, None = Hidden, Off = Hidden, False = Hidden, Disabled = Hidden, System = Hidden
    }
}
