/*
 * Editor set up with the Type of dimensions it edits and a switch for whether the unit may be
 * edited, off by default.
 */
using ObmeLor.Core;
using System;

namespace Selnoto.Classes
{
    public partial class DimensionsEditor : BaseEditor
    {
        public Type DimensionsType { get; set; }

        public bool AllowEditingUnit { get; set; } = false;

        public DimensionsEditor(Type dimensionsType)
        {
            DimensionsType = dimensionsType;
        }

        /// <summary>
        /// The clone copies both settings.
        /// </summary>
        protected override BaseEditor DoClone()
        {
            var copy = new DimensionsEditor(DimensionsType);
            copy.AllowEditingUnit = AllowEditingUnit;
            return copy;
        }
    }
}
