/*
 * Declares a DataEntered timestamp, inherited by records such as document set milestones.
 */
using System;

namespace Selnoto.Classes
{
    public interface IDataEntryInstance
    {
        DateTime DataEntered { get; set; }
    }
}
