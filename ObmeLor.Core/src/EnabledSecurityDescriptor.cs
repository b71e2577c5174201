/*
 * Bases for descriptors granted by default, keyed to a license type, with optional entity types
 * that set the category. The category is the entity's last name segment, camel-split and
 * pluralized.
 */
using System;
using System.Globalization;
using System.Linq;

namespace ObmeLor.Core;

public abstract class EnabledSecurityDescriptor<TLicense> :
    BaseSecurityDescriptor<TLicense>
    where TLicense: LicenseToken
{
    /// <summary>
    /// Tied to Visible, so a subclass that overrides Visible to false also reports a false default.
    /// </summary>
    public override bool Value => Visible;
}

public abstract class EnabledSecurityDescriptor<TLicense, TEntity> :
    EnabledSecurityDescriptor<TLicense>
    where TLicense: LicenseToken
    where TEntity : Entity, new()
{
    public override string Category => Humanizer.InflectorExtensions.Pluralize(
        typeof(TEntity)
            .EntityName()
            .Split('.')
            .Last()
            .SplitCamelCase());
}

/// <summary>
/// The extra entity type only constrains; the category stays with TEntity1.
/// </summary>
public abstract class EnabledSecurityDescriptor<TLicense, TEntity1, TEntity2>:
    EnabledSecurityDescriptor<TLicense, TEntity1>
    where TLicense: LicenseToken
    where TEntity1 : Entity, new()
    where TEntity2 : Entity, new()
{ }

/// <summary>
/// TEntity2 and TEntity3 add no behaviour; the category still comes from TEntity1 alone.
/// </summary>
public abstract class EnabledSecurityDescriptor<TLicense, TEntity1, TEntity2, TEntity3>:
    EnabledSecurityDescriptor<TLicense, TEntity1, TEntity2>
    where TLicense: LicenseToken
    where TEntity1 : Entity, new()
    where TEntity2 : Entity, new()
    where TEntity3 : Entity, new()
{ }
