/*
 * Defines cost centres as persisted entities with a code, description, tax code, job flag and
 * hidden flag. It also defines a link type that other records use to point to a cost centre by ID
 * while carrying its code and description, and a lookup that lists cost centres that are not
 * hidden, ordered by code. Every property reads and writes its private backing field through the
 * base class's GetValue and SetValue, passing the property name as a string literal.
 */
using ObmeLor.Core;
using System;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;

namespace Selnoto.Classes;

[UserTracking(typeof(Product))]
public class CostCentre : Entity, IRemotable, IPersistent, ILicense<ProductManagementLicense>,IExportable,IImportable,IMergeable
{
    [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]

    public string Code
    {
        get => GetValue<string>(typeof(string), ref _Code, "Code");
        set => SetValue(typeof(string), ref _Code, "Code", value);
    }
    [TextBoxEditor()]
    public string Description
    {
        get => GetValue<string>(typeof(string), ref _Description, "Description");
        set => SetValue(typeof(string), ref _Description, "Description", value);
    }
    public TaxCodeLink TaxCode {  
        get => GetValue<TaxCodeLink>(typeof(TaxCodeLink), ref _TaxCode, "TaxCode");
        set => SetValue(typeof(TaxCodeLink), ref _TaxCode, "TaxCode", value);
    }
    public bool IsJobCostCentre
    {
        get => GetValue<bool>(typeof(bool), ref _IsJobCostCentre, "IsJobCostCentre");
        set => SetValue(typeof(bool), ref _IsJobCostCentre, "IsJobCostCentre", value);
    }

    /// <summary>
    /// Hidden cost centres stay stored but are removed by the CostCentreLookups filter below.
    /// </summary>
    public bool Hidden
    {
        get => GetValue<bool>(typeof(bool), ref _hidden,"Hidden");
        set => SetValue(typeof(bool), ref _hidden, "Hidden", value);
    }

    /// <summary>
    /// For Code "CC10" and Description "Labour" this returns "CC10: Labour"; a null field becomes
    /// an empty string, so a null Description gives "CC10: ".
    /// </summary>
    public override string ToString()
    {
        return $"{Code}: {Description}";
    }

    private string _Code;
    private string _Description;
    private TaxCodeLink _TaxCode;
    private bool _IsJobCostCentre;
    private bool _hidden;
}
public class CostCentreLink : EntityLink<CostCentre>
{
    /// <summary>
    /// ID is the only column marked required on the link. Code and Description are displayed but
    /// set to hidden editability, so they mirror the referenced cost centre rather than being typed
    /// in.
    /// </summary>
    [LookupEditor(typeof(CostCentre))]
    [RequiredColumn]
    public override Guid ID
    {
        get => GetValue<Guid>(typeof(Guid), ref _ID, "ID");
        set => SetValue(typeof(Guid), ref _ID, "ID", value);
    }

    [CodeEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
    public string Code
    {
        get => GetValue<string>(typeof(string), ref _Code, "Code");
        set => SetValue(typeof(string), ref _Code, "Code", value);
    }

    [TextBoxEditor(Editable = Editable.Hidden)]
    public string Description
    {
        get => GetValue<string>(typeof(string), ref _Description, "Description");
        set => SetValue(typeof(string), ref _Description, "Description", value);
    }

    private Guid _ID;
    private string _Code;
    private string _Description;

}

public class CostCentreLookups : EntityLookup<CostCentre>
{
    public override Columns<CostCentre> DefineColumns()
    {
        // Starts from no columns and adds only ID, Code and Description, so other fields such as
        // TaxCode are not loaded for the lookup.
        return Columns.None<CostCentre>()
            .Add(x => x.ID,
                x => x.Code,
                x => x.Description);
    }

    public override Filter<CostCentre> DefineFilter()
    {
        // Compares Hidden with false, so the lookup lists only cost centres whose Hidden flag is
        // clear.
        return FilterBuilder.IsEqualTo<CostCentre, bool>(Filter<CostCentre>.Where(x => x.Hidden), false);
    }

    public override SortOrder<CostCentre> DefineSortOrder()
    {
        return new SortOrder<CostCentre>(x => x.Code);
    }
}
