/*
 * Summarises a ManagedProblem with an ID and type, code and description strings.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IManagedProblemSummary
    {
        Guid ID { get; set; }
        String Type { get; set; }
        String Code { get; set; }
        String Description { get; set; }
        ManagedProblem Problem { get; set; }
    }
}
