using System;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

/// <summary>
/// The filter and optional filename go straight to the base model.
/// </summary>
public class AssignmentFormModel : DigitalFormInstanceModel<AssignmentFormModel, AssignmentFormShell, AssignmentForm>
{
    public AssignmentFormModel(IModelHost host, Func<Filter<AssignmentForm>> filter, Func<string>? filename = null) : base(host, filter, filename)
    {
    }
}

/// <summary>
/// Assignment form instances, with Assignment as the parent entity.
/// </summary>
public class AssignmentFormShell : DigitalFormInstanceShell<AssignmentFormModel, Assignment, AssignmentLink, AssignmentForm>
{
}
