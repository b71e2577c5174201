/*
 * Bases for descriptors whose default value is always false, keyed to a license type. The
 * two-argument form takes its category from TEntity's last name segment, split and pluralized;
 * with one argument the category stays empty.
 */
using System;
using System.Globalization;
using System.Linq;

namespace ObmeLor.Core;

public abstract class DisabledSecurityDescriptor<TLicense>: 
    BaseSecurityDescriptor<TLicense>
    where TLicense: LicenseToken
{
    public override bool Value => false;
}


public abstract class DisabledSecurityDescriptor<TLicense, TEntity>:
    DisabledSecurityDescriptor<TLicense>
    where TLicense : LicenseToken
    where TEntity: Entity, new()
{
    public override string Category => Humanizer.InflectorExtensions.Pluralize(
        typeof(TEntity)
            .EntityName()
            .Split('.')
            .Last()
            .SplitCamelCase());
}

/// <summary>
/// TEntity2 only constrains the type; the category still comes from TEntity1.
/// </summary>
public abstract class DisabledSecurityDescriptor<TLicense, TEntity1, TEntity2> :
    DisabledSecurityDescriptor<TLicense, TEntity1>
    where TLicense : LicenseToken
    where TEntity1: Entity, new()
    where TEntity2: Entity, new()
{ }
