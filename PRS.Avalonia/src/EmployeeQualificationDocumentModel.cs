/*
 * Declares the qualification-document repository, which adds nothing of its own and leaves all
 * loading to the shared base repository.
 */
using System;
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

/// <summary>
/// Repository for documents attached to employee qualifications.
/// </summary>
public class EmployeeQualificationDocumentModel : CoreRepository<EmployeeQualificationDocumentModel, EmployeeQualificationDocumentShell, EmployeeQualificationDocument>
{
    /// <summary>
    /// The filter is a delegate passed through to the base, and filename defaults to null when not
    /// given.
    /// </summary>
    public EmployeeQualificationDocumentModel(IModelHost host, Func<Filter<EmployeeQualificationDocument>?> filter, Func<string?>? filename = null)
        : base(host, filter, filename)
    {
    }
}
