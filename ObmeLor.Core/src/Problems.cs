/*
 * A problem with optional notes and a resolved time, and an owner that exposes one problem.
 */
using System;
using System.Linq.Expressions;

namespace ObmeLor.Core;

public interface IProblem
{
    string[]? Notes { get; set; }
    DateTime Resolved { get; set; }
}

public interface IProblems
{
    IProblem Problem { get; }
}
