/*
 * Defines the custom module entity, its default lookup ordering, a link type for picking a module,
 * and a static registry of names. Names passed to CustomModules.Register accumulate in one
 * process-wide list. SectionLookups reads that list through All to offer section choices, with an
 * empty-string Unassigned entry first. CustomModuleLookups sorts modules by Section and then by
 * Name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking(false)]
    [EntitySecurity(typeof(CanCustomiseModules), typeof(CanCustomiseModules), typeof(CanCustomiseModules))]
    public class CustomModule: Entity, IRemotable, IPersistent, ISchedulable, ILicense<CoreLicense>, IHasDesktopScript
    {
        private string _name;
        private string _section;
        private string _datamodel;
        private string _group;
        private string _script;
        private ImageDocumentLink _thumbnail;
        private bool _visible;
        private bool _allRecords;
        private bool _selectedRecords;
        private int _activeSchedules;

        /// <summary>
        /// Builds section choices: the empty string maps to Unassigned, then each registered name
        /// that is not null, empty or whitespace maps to itself, in registration order. For
        /// example, registering "Sales", " " and "HR" yields Unassigned, Sales, HR.
        /// </summary>
        private class SectionLookups : LookupGenerator<object>
        {
            public SectionLookups(object[] items) : base(items)
            {
                AddValue("", "Unassigned");
                foreach (string s in CustomModules.All.Where(x => !String.IsNullOrWhiteSpace(x)))
                    AddValue(s, s);    
            }
        } 
        
        [EditorSequence(1)]
        public string Name { get => GetValue(ref _name, nameof(Name)); set => SetValue(ref _name, nameof(Name), value); }
        
        [NullEditor]
        public string Section { get=> GetValue(ref _section, nameof(Section)); set => SetValue(ref _section, nameof(Section), value); }

        [NullEditor]
        public string DataModel { get=> GetValue(ref _datamodel, nameof(DataModel)); set => SetValue(ref _datamodel, nameof(DataModel), value); }

        [TextBoxEditor(Visible = ObmeLor.Core.Visible.Hidden, Editable = Editable.Hidden)]
        public string Group { get=> GetValue(ref _group, nameof(Group)); set => SetValue(ref _group, nameof(Group), value); }

        [ScriptEditor(SyntaxLanguage.CSharp)]
        [EditorSequence(3)]
        public string Script { get=> GetValue(ref _script, nameof(Script)); set => SetValue(ref _script, nameof(Script), value); }

        [EditorSequence(4)]
        public ImageDocumentLink Thumbnail { get=> GetValue(ref _thumbnail, nameof(Thumbnail)); set => SetValue(ref _thumbnail, nameof(Thumbnail), value); }

        [CheckBoxEditor]
        [EditorSequence(5)]
        public bool Visible { get=> GetValue(ref _visible, nameof(Visible)); set => SetValue(ref _visible, nameof(Visible), value); }
        
        [CheckBoxEditor]
        [EditorSequence(6)]
        public bool AllRecords { get=> GetValue(ref _allRecords, nameof(AllRecords)); set => SetValue(ref _allRecords, nameof(AllRecords), value); }

        [CheckBoxEditor]
        [EditorSequence(7)]
        public bool SelectedRecords { get=> GetValue(ref _selectedRecords, nameof(SelectedRecords)); set => SetValue(ref _selectedRecords, nameof(SelectedRecords), value); }

        [NullEditor]
        public int ActiveSchedules { get => GetValue(ref _activeSchedules, nameof(ActiveSchedules)); set => SetValue(ref _activeSchedules, nameof(ActiveSchedules), value); }

        public CustomModule()
        {
            // Assigns the field directly rather than through the SelectedRecords setter, so a new
            // module starts with SelectedRecords true while AllRecords and Visible keep their
            // default of false.
            _selectedRecords = true;
        }
    }

    public class CustomModuleLookups : EntityLookup<CustomModule>
    {
        public override Filter<CustomModule> DefineFilter()
        {
            // Returns null instead of a Filter, so DefineSortOrder is the only lookup setting
            // given here.
            return null;
        }


        public override SortOrder<CustomModule> DefineSortOrder()
        {
            // Groups modules by Section, then orders them by Name within each section.
            return new SortOrder<CustomModule>(x => x.Section).ThenBy(x => x.Name);
        }
    }

    public class CustomModuleLink : EntityLink<CustomModule> 
    {
        private Guid _id;

        [LookupEditor(typeof(CustomModule))]
        public override Guid ID { get=> GetValue(ref _id, nameof(ID)); set => SetValue(ref _id, nameof(ID), value); }
    }

    public static class CustomModules
    {
        /// <summary>
        /// Shared by all callers for the life of the process, and holds each name once, in the
        /// order it was first registered.
        /// </summary>
        private static readonly List<String> _modules = new List<string>();

        /// <summary>
        /// Returns a new array on each call, so callers cannot add to or remove from the registry
        /// through it.
        /// </summary>
        public static String[] All => _modules.ToArray();

        public static void Register(String module)
        {
            // Duplicate names are ignored, and the comparison is ordinal and case-sensitive, so
            // "Sales" and "sales" are both kept.
            if (!_modules.Contains(module))
                _modules.Add(module);
        }
    }
}
