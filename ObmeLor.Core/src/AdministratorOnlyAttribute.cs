namespace ObmeLor.Core;

/// <summary>
/// Marks settings that only administrators may edit.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class AdministratorOnlyAttribute : Attribute
{
}

/// <summary>
/// Marks an enum member that is not to be stored.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class EnumDoNotStoreAttribute : Attribute
{
}
