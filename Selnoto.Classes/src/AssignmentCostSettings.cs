/*
 * Holds a fill algorithm choice and a C# script as a global configuration settings object built on
 * BaseObject. Each setter returns early when the value is unchanged. Otherwise it captures the old
 * value, stores the new one through SetValue and raises OnPropertyChanged with both values.
 */
using System;
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class AssignmentCostSettings: BaseObject, IGlobalConfigurationSettings, IHasDesktopScript
    {
        private AssignmentCostFillAlgorithm fAlgorithm;
        public AssignmentCostFillAlgorithm Algorithm
        {
            get => GetValue(ref fAlgorithm);
            set
            {
                if (fAlgorithm == value)
                    return;
                var oldValue = Algorithm;
                SetValue(ref fAlgorithm, value);
                OnPropertyChanged(nameof(Algorithm), oldValue, Algorithm);
            }
        }

        private string fScript;
        [ScriptEditor(SyntaxLanguage.CSharp)]
        public string Script
        {
            get => GetValue(ref fScript);
            set
            {
                // The static string.Equals is ordinal and treats two nulls as equal, so assigning
                // null over null raises no notification.
                if (string.Equals(fScript, value))
                    return;
                var oldValue = Script;
                SetValue(ref fScript, value);
                OnPropertyChanged(nameof(Script), oldValue, Script);
            }
        }
    }
}
