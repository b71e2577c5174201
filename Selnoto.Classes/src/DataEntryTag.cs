/*
 * Defines a persistent, remotable tag entity, licensed under DataEntryLicense, with a name and an
 * AppliesTo value picked from a combo lookup.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class DataEntryTag : Entity, IRemotable, IPersistent, IDataEntryTag, ILicense<DataEntryLicense>
    {
        private string _name;
        private String _appliesTo;

        [EditorSequence(1)]
        [TextBoxEditor]
        public string Name { get => GetValue(ref _name, nameof(Name)); set => SetValue(ref _name, nameof(Name), value); }

        /// <summary>
        /// Stores the entity name that DataEntryTagLookupGenerator uses as the key, while the combo
        /// shows that entity's caption; only persistent IDataEntryInstance entities are offered.
        /// </summary>
        [EditorSequence(2)]
        [ComboLookupEditor(typeof(DataEntryTagLookupGenerator), Visible=Visible.Default)]
        public String AppliesTo { get => GetValue(ref _appliesTo, nameof(AppliesTo)); set => SetValue(ref _appliesTo, nameof(AppliesTo), value); }

        /// <summary>
        /// Both start empty rather than null, so an unset AppliesTo is "".
        /// </summary>
        public DataEntryTag()
        {
            _appliesTo = "";
            _name = "";
        }
    }
}
