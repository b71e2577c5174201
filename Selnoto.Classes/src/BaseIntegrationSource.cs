/*
 * Defines a generic, abstract persistent record of an integration source: a required link to one
 * entity of type TEntity, a source kind, a code, a description and a DirectMatch flag. Every
 * property reads through GetValue and writes through SetValue, passing its backing field, value
 * type and name. Each setter returns early on an unchanged value. Otherwise it calls
 * OnPropertyChanged with the values read through the getter before and after the write.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public abstract class BaseIntegrationSource<TEntity, TLink> : Entity, IRemotable, IPersistent, IOneToMany<TEntity>, IBaseIntegrationSource
        where TEntity : Entity
        where TLink : IEntityLink<TEntity>
    {
        public Type EntityType() => typeof(TEntity);

        private TLink? _entity;

        [NullEditor]
        [EntityRelationship(DeleteAction.SetNull)]
        [RequiredColumn]
        public TLink? Entity
        {
            get => GetValue<TLink?>(typeof(TLink), ref _entity, "Entity");
            set
            {
                if (Equals(_entity, value)) return; 
                // The old value is read through the getter rather than the field, so the
                // notification carries whatever GetValue returns.
                var pr = Entity; 
                SetValue<TLink?>(typeof(TLink), ref _entity, "Entity", value);
                var r = Entity; 
                // Notifies twice: once under the interface-qualified name for listeners bound to
                // IBaseIntegrationSource.Entity, then under the class property name.
                OnPropertyChanged("Selnoto.Classes.IBaseIntegrationSource.Entity", pr, r);
                OnPropertyChanged(nameof(Entity), pr, r);
            }
        }

        /// <summary>
        /// This explicit interface member returns the same typed link, seen as the non-generic
        /// IEntityLink.
        /// </summary>
        IEntityLink? IBaseIntegrationSource.Entity => Entity;

        private IntegrationSourceType _source;
        [EditorSequence(1)]
        [EnumLookupEditor(typeof(IntegrationSourceType), Visible = Visible.Hidden, Width = 100)]
        public IntegrationSourceType Source
        {
            get => GetValue<IntegrationSourceType>(typeof(IntegrationSourceType), ref _source, "Source");
            set
            {
                if (_source == value) return; 
                var pr = Source; 
                SetValue<IntegrationSourceType>(typeof(IntegrationSourceType), ref _source, "Source", value);
                OnPropertyChanged(nameof(Source), pr, Source);
            }
        }

        private string? _code;
        [EditorSequence(2)]
        [TextBoxEditor]
        public string? Code
        {
            get => GetValue<string?>(typeof(string), ref _code, "Code");
            set
            {
                // The comparison is ordinal, so changing only the letter case ("abc" to "ABC")
                // still writes and notifies, while null against null returns early.
                if (String.Equals(_code, value, StringComparison.Ordinal)) return;
                var pr = Code; 
                SetValue<string?>(typeof(string), ref _code, "Code", value);
                OnPropertyChanged(nameof(Code), pr, Code);
            }
        }

        private string? _description;
        [EditorSequence(3)]
        [TextBoxEditor]
        public string? Description
        {
            get => GetValue<string?>(typeof(string), ref _description, "Description");
            set
            {
                if (String.Equals(_description, value, StringComparison.Ordinal)) return;
                var pr = Description; 
                SetValue<string?>(typeof(string), ref _description, "Description", value);
                OnPropertyChanged(nameof(Description), pr, Description);
            }
        }

        private bool _directMatch;

        [DoNotPersist]
        [NullEditor]
        public bool DirectMatch
        {
            get => GetValue<bool>(typeof(bool), ref _directMatch, "DirectMatch");
            set
            {
                if (_directMatch == value) return; 
                var pr = DirectMatch; 
                SetValue<bool>(typeof(bool), ref _directMatch, "DirectMatch", value);
                OnPropertyChanged(nameof(DirectMatch), pr, DirectMatch);
            }
        }

    }
}
