/*
 * Edits license registration details in a grid that reads no rows from any source: LoadItem
 * ignores the row and returns a fresh item. The item editor gains a "Get Info" button that copies
 * the first stored company record into the open form's company fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using PRS.Shared;

namespace PRSServer.Forms.DatabaseLicense;

public class LicenseRegistrationGrid : DynamicGrid<LicenseRegistrationDetails>
{
    public override void LoadEditorButtons(
        LicenseRegistrationDetails item, DynamicEditorButtons buttons)
    {
        base.LoadEditorButtons(item, buttons);
        // The sender is passed on because LoadCompanyInfo acts only when it is the embedded editor
        // form.
        buttons.Add("Get Info", null, null, (sender, _) => { LoadCompanyInfo(sender); });
    }

    protected override void Reload(
        Filters<LicenseRegistrationDetails> criteria, 
        Columns<LicenseRegistrationDetails> columns, 
        ref SortOrder<LicenseRegistrationDetails> sort, 
        CancellationToken token,
        Action<CoreTable, Exception> action)
    {
        
    }

    /// <summary>
    /// Each call returns a new item with empty Company and Card, whatever the row holds.
    /// </summary>
    public override LicenseRegistrationDetails LoadItem(CoreRow row)
    {
        return new LicenseRegistrationDetails();
    }

    protected override void DoValidate(LicenseRegistrationDetails[] items, List<string> errors)
    {
        base.DoValidate(items, errors);
        var validates = new Dictionary<string, Func<LicenseRegistrationDetails, string>>()
        {
        };
        // Each function pulls a value from every item. If any item gives a blank or whitespace
        // value, one message is added for that key (not one per item), built from the key through
        // SplitCamelCase.
        foreach (var key in validates.Keys)
        {
            if (items.Any(x => string.IsNullOrWhiteSpace(validates[key](x))))
            {
                errors.Add(key.SplitCamelCase() + " may not be blank!");
            }
        }
    }

    public override void SaveItem(LicenseRegistrationDetails item)
    {
    }

    public override void DeleteItems(params CoreRow[] rows)
    {
    }
    
    public void LoadCompanyInfo(object sender)
    {
        if (sender is EmbeddedDynamicEditorForm form)
        {
            // Uses the first CompanyInformation row, or a default CompanyInformation when there
            // are no rows.
            var info = new Client<CompanyInformation>().Query().Rows.FirstOrDefault()?.ToObject<CompanyInformation>() ?? new CompanyInformation();
            // Turns the lambda into a dotted path, e.g. x => x.Company.PostalAddress.City gives
            // "Company.PostalAddress.City", finds the form's editor for that path and sets its
            // "Value" property.
            void UpdateEditor(Expression<Func<LicenseRegistrationDetails, string>> property, String value)
            {
                form.FindEditor(
                        CoreUtils.GetFullPropertyName(property, ".")
                    )
                    .SetValue("Value", value);
            }
            UpdateEditor(x => x.Company.CompanyName, info.CompanyName);
            UpdateEditor(x => x.Company.ABN, info.ABN);
            UpdateEditor(x => x.Company.Telephone, info.Telephone);
            UpdateEditor(x => x.Company.Email, info.Email);
            UpdateEditor(x => x.Company.PostalAddress.Street, info.PostalAddress.Street);
            UpdateEditor(x => x.Company.PostalAddress.City, info.PostalAddress.City);
            UpdateEditor(x => x.Company.PostalAddress.State, info.PostalAddress.State);
            UpdateEditor(x => x.Company.PostalAddress.PostCode, info.PostalAddress.PostCode);
            UpdateEditor(x => x.Company.DeliveryAddress.Street, info.DeliveryAddress.Street);
            UpdateEditor(x => x.Company.DeliveryAddress.City, info.DeliveryAddress.City);
            UpdateEditor(x => x.Company.DeliveryAddress.State, info.DeliveryAddress.State);
            UpdateEditor(x => x.Company.DeliveryAddress.PostCode, info.DeliveryAddress.PostCode);
        }
    }
}
