/*
 * Edits the Logikal settings record, which holds one UOM and one SQL query for each item category.
 * Validation looks only at the first record. It reports blank UOMs, fills any blank query with its
 * built-in default, and then has an instance of each query's item type check it. Users allowed to
 * view Logikal SQL also get an editor button that puts default queries back into the open form.
 */
using ObmeLor.DynamicGrid;
using ObmeLor.Core;
using Selnoto.Classes;
using System.Collections.Generic;
using System.Linq;
using System;
using PrivaTor.Integrations.Logikal;
using Selnoto.Classes.SecurityDescriptors;

namespace PrivaTor
{
    public class LogikalSettingsGrid : DynamicItemsListGrid<LogikalSettings>
    {
        public override void LoadEditorButtons(LogikalSettings item, DynamicEditorButtons buttons)
        {
            base.LoadEditorButtons(item, buttons);

            if(Security.IsAllowed<ViewLogikalSQL>())
            {
                buttons.Add("Reset Queries", null, item, ResetQueries);
            }
        }

        private void ResetQueries(object sender, LogikalSettings item)
        {
            // This only acts when the sender is an embedded editor form, and it writes into that
            // form's editors rather than onto item. GroupSQL is not among the reset fields. These
            // defaults are set untrimmed, whereas CheckLogikalQueries trims them.
            if (sender is EmbeddedDynamicEditorForm form)
            {
                form.SetEditorValue(nameof(LogikalSettings.FinishSQL), LogikalStyle.SQL);
                form.SetEditorValue(nameof(LogikalSettings.BillOfMaterialsProfileSQL), LogikalProfile.BillOfMaterialsSQL);
                form.SetEditorValue(nameof(LogikalSettings.DesignProfileSQL), LogikalProfile.DesignSQL);
                form.SetEditorValue(nameof(LogikalSettings.GasketSQL), LogikalGasket.SQL);
                form.SetEditorValue(nameof(LogikalSettings.ComponentSQL), LogikalComponent.SQL);
                form.SetEditorValue(nameof(LogikalSettings.GlassSQL), LogikalGlass.SQL);
                form.SetEditorValue(nameof(LogikalSettings.LabourSQL), LogikalLabour.SQL);
            }
        }

        /// <summary>
        /// Creates a new instance of T only to call its ValidateQuery, after turning every line
        /// break into a space: "SELECT a\r\nFROM b" becomes "SELECT a FROM b". Any errors are added
        /// under a heading naming the tag, so the shared list groups problems by query.
        /// </summary>
        private void ValidateSQL<T>(string tag, string sql, List<string> errors) where T : LogikalItem, new()
        {
            T obj = new();
            List<string> jsonErrors = new();
            obj.ValidateQuery(sql.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' '), jsonErrors);
            if (jsonErrors.Any())
            {
                errors.Add($"The query for {tag} has some errors:");
                errors.AddRange(jsonErrors);
            }
        }

        protected override void DoValidate(LogikalSettings[] items, List<string> errors)
        {
            base.DoValidate(items, errors);

            // Only the first record is checked. With no records, nothing beyond the base
            // validation runs.
            LogikalSettings item = items.FirstOrDefault();
            if (item is null)
                return;

            // A UOM counts as blank when its ID is Guid.Empty.
            if(Equals(item.ProfileUom.ID, Guid.Empty))
                errors.Add("Profile UOM may not be blank");

            if(Equals(item.GasketUom.ID, Guid.Empty))
                errors.Add("Gasket UOM may not be blank");

            if(Equals(item.ComponentUom.ID, Guid.Empty))
                errors.Add("Component UOM may not be blank");

            if(Equals(item.GlassUom.ID, Guid.Empty))
                errors.Add("Glass UOM may not be blank");

            // Defaults are filled in before validation. A blank query is therefore validated as
            // its default, and the default stays written on the item.
            CheckLogikalQueries(item);
            ValidateSQL<LogikalGroup>("1. Groups", item.GroupSQL, errors);
            ValidateSQL<LogikalStyle>("2. Finishes", item.FinishSQL, errors);
            ValidateSQL<LogikalProfile>("3. Profiles - BOM", item.BillOfMaterialsProfileSQL, errors);
            ValidateSQL<LogikalProfile>("3. Profiles - Design", item.DesignProfileSQL, errors);
            ValidateSQL<LogikalGasket>("4. Gaskets", item.GasketSQL, errors);
            ValidateSQL<LogikalComponent>("5. Components", item.ComponentSQL, errors);
            ValidateSQL<LogikalGlass>("6. Glass", item.GlassSQL, errors);
            ValidateSQL<LogikalLabour>("7. Labour", item.LabourSQL, errors);
        }

        public void CheckLogikalQueries(LogikalSettings item)
        {
            // Each null, empty or whitespace-only query is replaced by its class default with
            // surrounding spaces and line breaks trimmed. Any other text is kept exactly as
            // entered.
            item.GroupSQL = string.IsNullOrWhiteSpace(item.GroupSQL) ? LogikalGroup.SQL.Trim(' ', '\r', '\n') : item.GroupSQL;
            item.FinishSQL = string.IsNullOrWhiteSpace(item.FinishSQL) ? LogikalStyle.SQL.Trim(' ', '\r', '\n') : item.FinishSQL;
            item.BillOfMaterialsProfileSQL = string.IsNullOrWhiteSpace(item.BillOfMaterialsProfileSQL) ? LogikalProfile.BillOfMaterialsSQL.Trim(' ', '\r', '\n') : item.BillOfMaterialsProfileSQL;
            item.DesignProfileSQL = string.IsNullOrWhiteSpace(item.DesignProfileSQL) ? LogikalProfile.DesignSQL.Trim(' ', '\r', '\n') : item.DesignProfileSQL;
            item.GasketSQL = string.IsNullOrWhiteSpace(item.GasketSQL) ? LogikalGasket.SQL.Trim(' ', '\r', '\n') : item.GasketSQL;
            item.ComponentSQL = string.IsNullOrWhiteSpace(item.ComponentSQL) ? LogikalComponent.SQL.Trim(' ', '\r', '\n') : item.ComponentSQL;
            item.GlassSQL = string.IsNullOrWhiteSpace(item.GlassSQL) ? LogikalGlass.SQL.Trim(' ', '\r', '\n') : item.GlassSQL;
            item.LabourSQL = string.IsNullOrWhiteSpace(item.LabourSQL) ? LogikalLabour.SQL.Trim(' ', '\r', '\n') : item.LabourSQL;
        }
    }
}
