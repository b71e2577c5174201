/*
 * Defines approval sets for leave requests, each with a unique code, a description, an IsDefault
 * flag and C# script text. DefaultApprovalSetUpdateScript builds a starting script whose method
 * name comes from UpdateApprovalsMethodName. LeaveRequestApprovalSetLink refers to a set by ID.
 * LeaveRequestApprovalSetEmployee joins sets to employees in a many-to-many relation ordered by
 * Sequence.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ObmeLor.Core;
using ObmeLor.Integration;

namespace Selnoto.Classes;


[EntitySecurity(typeof(CanView<LeaveRequest>), typeof(CanEdit<LeaveRequest>), typeof(CanEdit<LeaveRequest>))]
public class LeaveRequestApprovalSet : Entity, IRemotable, IPersistent, ILicense<HumanResourcesLicense>, IHasDesktopScript
{
    private string _code;
    private string _description;
    private string _approvalSetUpdateScript;
    private bool _isDefault;

    /// <summary>
    /// Code and Description are registered as default columns once, before the type is first used.
    /// </summary>
    static LeaveRequestApprovalSet()
    {
        DefaultColumns.Add<LeaveRequestApprovalSet>(x=>x.Code);
        DefaultColumns.Add<LeaveRequestApprovalSet>(x=>x.Description);
    }

    [UniqueCodeEditor]
    [EditorSequence(1)]
    public string Code
    {
        get => GetValue(ref _code);
        set => SetValue(ref _code, value);
    }
    
    [EditorSequence(2)]
    public string Description
    {
        get => GetValue(ref _description);
        set => SetValue(ref _description, value);
    }
    
    /// <summary>
    /// Holds C# source text, and a new script can start from DefaultApprovalSetUpdateScript.
    /// </summary>
    [ScriptEditor(SyntaxLanguage.CSharp)]
    [EditorSequence(3)]
    public string ApprovalSetUpdateScript
    {
        get => GetValue(ref _approvalSetUpdateScript);
        set => SetValue(ref _approvalSetUpdateScript, value);
    }
    
    /// <summary>
    /// This name is neither stored nor serialized and only names the method in the template, so
    /// renaming it changes new templates but not scripts already saved.
    /// </summary>
    [DoNotPersist]
    [DoNotSerialize]
    public static string UpdateApprovalsMethodName => "UpdateLeaveApprovals";

    [Editable(Editable.Edit)]
    public bool IsDefault
    {
        get => GetValue(ref _isDefault);
        set => SetValue(ref _isDefault, value);
    }

    /// <summary>
    /// The template joins three parts: a raw literal holding the using line and class header, the
    /// interpolated method signature, and a $$ raw literal in which single braces stay literal
    /// text. Indentation up to each closing quote is stripped, so the class starts at column zero
    /// and the method body braces sit four spaces in.
    /// </summary>
    public static string DefaultApprovalSetUpdateScript()
    {
        return """

               using Selnoto.Classes;

               public class Module
               {

               """ +
               $"    public void {UpdateApprovalsMethodName}" +
               $"(LeaveRequest leave, List<LeaveRequestApproval> approvals)" +
               $$"""

                     {
                         // Update the 'approvals' list whenever the 'bill' is updated.
                     }
                 }
                 """;
    }
}

public class LeaveRequestApprovalSetLink : EntityLink<LeaveRequestApprovalSet>
{
    private Guid _id;
    private string _code;
    private string _description;

    /// <summary>
    /// The ID is required and is chosen through a lookup of LeaveRequestApprovalSet records.
    /// </summary>
    [RequiredColumn]
    [LookupEditor(typeof(LeaveRequestApprovalSet))]
    public override Guid ID
    {
        get => GetValue(ref _id);
        set => SetValue(ref _id, value);
    }

    public string Code
    {
        get => GetValue(ref _code);
        set => SetValue(ref _code, value);
    }

    public string Description
    {
        get => GetValue(ref _description);
        set => SetValue(ref _description, value);
    }
}

[EntitySecurity(typeof(CanView<LeaveRequest>), typeof(CanEdit<LeaveRequest>), typeof(CanEdit<LeaveRequest>))]
public class LeaveRequestApprovalSetEmployee: Entity, IRemotable, IPersistent, IManyToMany<LeaveRequestApprovalSet, Employee>, ISequenceable, ILicense<HumanResourcesLicense>
{
    private LeaveRequestApprovalSetLink _setLink;
    private EmployeeLink _employeeLink;
    private long _sequence;

    /// <summary>
    /// The grid shows each row by its set's code and description and its employee's code and name,
    /// read through the two links.
    /// </summary>
    static LeaveRequestApprovalSetEmployee()
    {
        DefaultColumns.Add<LeaveRequestApprovalSetEmployee>(x => x.ApprovalSet.Code);
        DefaultColumns.Add<LeaveRequestApprovalSetEmployee>(x => x.ApprovalSet.Description);
        DefaultColumns.Add<LeaveRequestApprovalSetEmployee>(x => x.Employee.Code);
        DefaultColumns.Add<LeaveRequestApprovalSetEmployee>(x => x.Employee.Name);
    }
    
    /// <summary>
    /// Deleting a set or employee that a row here refers to is marked Disallow.
    /// </summary>
    [EntityRelationship(DeleteAction.Disallow)]
    public LeaveRequestApprovalSetLink ApprovalSet
    {
        get => GetValue(ref _setLink);
        set => SetValue(ref _setLink, value);
    }

    [EntityRelationship(DeleteAction.Disallow)]
    public EmployeeLink Employee
    {
        get => GetValue(ref _employeeLink);
        set => SetValue(ref _employeeLink, value);
    }
    
    /// <summary>
    /// NullEditor gives Sequence no ordinary editor, and its value carries the ordering that
    /// ISequenceable requires.
    /// </summary>
    [NullEditor]
    public long Sequence
    {
        get => GetValue(ref _sequence);
        set => SetValue(ref _sequence, value);
    }
}
