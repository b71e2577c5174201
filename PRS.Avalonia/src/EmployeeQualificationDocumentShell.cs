/*
 * Binds employee qualification documents to the generic entity document shell through the model,
 * entity, link and document types.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Avalonia;

#nullable enable

namespace PRS.Avalonia;

public class EmployeeQualificationDocumentShell : EntityDocumentShell<EmployeeQualificationDocumentModel, EmployeeQualification, EmployeeQualificationLink, EmployeeQualificationDocument>
{
}
