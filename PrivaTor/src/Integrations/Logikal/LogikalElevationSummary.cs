/*
 * Describes one elevation row for display. Editor attributes set the caption, width and sequence
 * of Name, Description, Model, Quantity and Size, while ID and Thumbnail carry NullEditor.
 * ValidateQuery checks nothing, so no query is rejected for this type.
 */
using System;
using System.Collections.Generic;

namespace PrivaTor.Integrations.Logikal
{
    using ObmeLor.Core;
    using ObmeLor.Integration.Quaravel;
    using ObmeLor.Integration.Logikal;

    public class LogikalElevationSummary : LogikalItem, ILogikalElevationSummary
    {
        [NullEditor]
        public Guid ID { get; set; }
        
        [EditorSequence(1)]
        [TextBoxEditor]
        public string Name { get; set; }
        
        [EditorSequence(2)]
        [TextBoxEditor(Width = 200)]
        public string Description { get; set; }
        
        [EditorSequence(3)]
        [TextBoxEditor(Width = 200)]
        public string Model { get; set; }

        [EditorSequence(4)]
        [Caption("Windows Quantity")]
        [DoubleEditor(Width = 120)]
        public double Quantity { get; set; }
        
        [EditorSequence(5)]
        [TextBoxEditor(Width = 200)]
        public string Size { get; set; }

        /// <summary>
        /// Nullable, so an elevation may have no image.
        /// </summary>
        [NullEditor]
        public byte[]? Thumbnail { get; set; }

        public override void ValidateQuery(string sql, List<string> errors)
        {
        }
    }
}
