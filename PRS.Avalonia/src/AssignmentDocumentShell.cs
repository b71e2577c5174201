using System;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class AssignmentDocumentModel : CoreRepository<AssignmentDocumentModel, AssignmentDocumentShell, AssignmentDocument>
{
    public AssignmentDocumentModel(IModelHost host, Func<Filter<AssignmentDocument>> filter, Func<string>? filename = null) : base(host, filter, filename)
    {
    }
}

/// <summary>
/// A photo or file attached to an assignment; the columns all come from EntityDocumentShell.
/// </summary>
public class AssignmentDocumentShell : EntityDocumentShell<AssignmentDocumentModel, Assignment, AssignmentLink, AssignmentDocument>
{
}
