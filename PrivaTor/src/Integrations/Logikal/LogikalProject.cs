/*
 * Describes a Logikal project for listing and linking. Editor attributes shape the project grid,
 * and GetReference and ParseReference convert between a project's ID and a 'Logikal:'-prefixed
 * reference string.
 */
namespace PrivaTor.Integrations.Logikal
{
    using ObmeLor.Core;
    using ObmeLor.Integration.Quaravel;
    using ObmeLor.Integration.Logikal;
    using System;
    using System.Collections.Generic;
    public class LogikalProject : LogikalItem, ILogikalProject
    {
        [NullEditor]
        public Guid ID { get; set; }
        
        [EditorSequence(1)]
        [TextBoxEditor]
        [Caption("Projects")]
        public string Title { get; set; }

        [EditorSequence(2)]
        [TextBoxEditor(Width=150)]
        [Caption("Manager")]
        public string PersonInCharge { get; set; }
        
        [EditorSequence(3)]
        [DateTimeEditor(Width=100, Format = "dd MMM yy")]
        public DateTime LastUpdated { get; set; }
        [TextBoxEditor(Width = 100)]
        public string JobNumber { get; set; }
        [TextBoxEditor(Width = 100)]
        public string OfferNumber { get; set; }
        
        [NullEditor]
        public string Path { get; set; }

        [NullEditor]
        public DateTime Created { get; set; }

        /// <summary>
        /// Produces the form ParseReference reads back: the prefix, then the ID in Guid's default
        /// format.
        /// </summary>
        public string GetReference()
        {
            return $"Logikal:{ID}";
        }

        /// <summary>
        /// Returns true only for a string that starts with 'Logikal:' and whose text after the
        /// first colon parses as a Guid. Null or 'Logikal:abc' return false, with id left as
        /// Guid.Empty. Anything after a second colon is ignored.
        /// </summary>
        public static bool ParseReference(string reference, out Guid id)
        {
            id = Guid.Empty;
            if (reference?.StartsWith("Logikal:") != true)
            {
                return false;
            }

            var tmp = reference.Split(':');
            if (tmp.Length < 2)
            {
                return false;
            }

            if (!Guid.TryParse(tmp[1], out id))
            {
                return false;
            }

            return true;
        }

        public override void ValidateQuery(string sql, List<string> errors)
        {

        }
    }
}
