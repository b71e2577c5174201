using ObmeLor.Configuration;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Company-wide settings of the staging (setout) screens: the script that customises new
    /// setouts, and the form added to a setout with the variable it fills.
    /// </summary>
    public class StagingPanellSettings : BaseObject, IGlobalConfigurationSettings
    {
        /// <summary>
        /// C# with a class Module whose CustomiseSetouts(CustomiseSetoutsArgs) runs on setouts as they
        /// are staged; blank runs nothing.
        /// </summary>
        [EditorSequence(1)]
        [ScriptEditor]
        public string Script { get; set; } = "";

        [EditorSequence(2)]
        public DigitalFormLink DefaultForm { get; set; }

        /// <summary>The variable of DefaultForm that is filled when the form is added.</summary>
        [EditorSequence(3)]
        [TextBoxEditor]
        public string FormVariable { get; set; } = "";

        /// <summary>Documents larger than this many MB are only added after a warning; 0 allows any size.</summary>
        [EditorSequence(4)]
        [IntegerEditor]
        public int MaximumDocumentSize { get; set; }

        public static string DefaultScript() => """
using PrivaTor;
using Selnoto.Classes;
using ObmeLor.Core;
using System.Linq;

public class Module
{
    public void CustomiseSetouts(CustomiseSetoutsArgs args)
    {
        foreach (var (setout, document) in args.Setouts)
        {
            // Change the setout before it is saved
        }
    }
}
""";
    }
}
