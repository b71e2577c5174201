/*
 * Base for problem records held inside a parent entity. In the editor order, notes come first and
 * the resolved time comes last.
 */
using System;

namespace ObmeLor.Core
{
    public abstract class Problem : EnclosedEntity, IProblem
    {
        [NotesEditor]
        [EditorSequence(1)]
        [Caption("Notes", IncludePath = false)]
        public string[] Notes { get; set; }


        [TimestampEditor]
        [EditorSequence(999)]
        [Caption("Resolved", IncludePath = false)]
        public DateTime Resolved { get; set; }

    }
}
