/*
 * Problem contract with notes and a resolved time, and the entities that carry one.
 */
using System;

namespace ObmeLor.Core;

public interface IProblem
{
    public string[]? Notes { get; set; }

    public DateTime Resolved { get; set; }
}

public interface IProblems: IEntity
{
    IProblem Problem { get; set; }
}
