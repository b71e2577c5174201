/*
 * Names ten action kinds, from View to ManageProblems, as values 0 to 9.
 */
#nullable enable


namespace ObmeLor.Core;

public enum AutoSecurityDescriptorActionType
{
    View,
    Edit,
    Delete,
    Import,
    Export,
    Merge,
    Post,
    ConfigurePost,
    ManageIssues,
    ManageProblems
}
