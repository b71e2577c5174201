/*
 * Base classes for stored poster configuration: the postable type a poster serves, whether a
 * custom script is enabled, and the script text. Each setter returns early when the value is
 * unchanged. Otherwise it raises OnPropertyChanged with the old and new values, so listeners only
 * hear real changes. Subclasses supply a default script for each postable type.
 */
using System;
using ObmeLor.Configuration;

namespace ObmeLor.Core
{
    public abstract class PosterSettings : BaseObject, IGlobalConfigurationSettings, IHasDesktopScript
    {
        private string _postableType;
        private bool _scriptEnabled;
        private string _script = "";

        [NullEditor]
        public string PostableType
        {
            get => _postableType;
            set
            {
                // The comparison is ordinal, so a change in letter case alone still counts as a
                // change and raises the event.
                if (string.Equals(_postableType, value, StringComparison.Ordinal))
                    return;
                var oldValue = _postableType;
                _postableType = value;
                OnPropertyChanged(nameof(PostableType), oldValue, _postableType);
            }
        }

        [CheckBoxEditor]
        public bool ScriptEnabled
        {
            get => _scriptEnabled;
            set
            {
                if (_scriptEnabled == value)
                    return;
                var oldValue = _scriptEnabled;
                _scriptEnabled = value;
                OnPropertyChanged(nameof(ScriptEnabled), oldValue, _scriptEnabled);
            }
        }

        [ScriptEditor(SyntaxLanguage.CSharp)]
        public string Script
        {
            get => _script;
            set
            {
                if (string.Equals(_script, value, StringComparison.Ordinal))
                    return;
                var oldValue = _script;
                _script = value;
                OnPropertyChanged(nameof(Script), oldValue, _script);
            }
        }

        public abstract string DefaultScript(System.Type TPostable);
        /// <summary>
        /// Generic convenience that forwards typeof(TPostable) to the abstract overload.
        /// </summary>
        public string DefaultScript<TPostable>() where TPostable : Entity, IPostable => DefaultScript(typeof(TPostable));
    }
    
    public abstract class GlobalPosterSettings : BaseObject, IGlobalPosterSettings
    {
        
    }
}
