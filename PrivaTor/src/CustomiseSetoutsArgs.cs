/*
 * Bundles a read-only list that pairs each Setout with a Document, filled in by the constructor.
 */
using System;
using System.Collections.Generic;
using Selnoto.Classes;
using ObmeLor.Core;

namespace PrivaTor
{
    public class CustomiseSetoutsArgs
    {
        public IReadOnlyList<Tuple<Setout, Document>> Setouts;

        public CustomiseSetoutsArgs(IReadOnlyList<Tuple<Setout, Document>> setouts)
        {
            // Keeps the caller's list itself, with no copy and no null check.
            Setouts = setouts;
        }
    }
}
