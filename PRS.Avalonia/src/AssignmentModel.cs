using System;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

/// <summary>
/// Repository of assignments; each row is an AssignmentShell.
/// </summary>
public class AssignmentModel : CoreRepository<AssignmentModel, AssignmentShell, Assignment>
{
    public AssignmentModel(IModelHost host, Func<Filter<Assignment>> filter, Func<string>? filename = null) : base(host, filter, filename)
    {
    }
}
