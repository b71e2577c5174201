/*
 * Builds email export options for report previews and creates EML files from rendered reports.
 * CreateTemplateDefinitions looks up visible email template names for a model through a cache
 * keyed by model name, producing one option per template, or a single generic option when none
 * exist. A template option re-queries its template when clicked, renders the To, Subject,
 * attachment name and body through DataModelUtils.ParseTemplate, and passes them to
 * EmailUtils.CreateEMLFile; the generic option names the attachment from the model's data instead.
 * InvalidateTemplates clears the cached name list so edited templates show up as options.
 */
using System.Collections.Generic;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using ObmeLor.Wpf.Reports;
using PRS.Shared;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor
{
    public class PRSEmailUtils
    {
        private static string TemplateCacheKey(DataModel model)
        {
            return $"DataModelTemplates:{model.Name}";
        }

        /// <summary>
        /// Invalidate cached templates for a model, e.g. after templates are added or edited.
        /// </summary>
        public static void InvalidateTemplates(DataModel model)
        {
            ClientDataCache.Clear<string>(typeof(PRSEmailUtils), TemplateCacheKey(model));
        }

        private static string[] GetDataModelTemplates(DataModel model)
        {
            // The factory runs only on a cache miss, fetching just the Name column of visible
            // templates matching the model name.
            return ClientDataCache.Get(typeof(PRSEmailUtils), TemplateCacheKey(model),
                () => Client.Query<DataModelTemplate>(
                        Filter<DataModelTemplate>.Where(x => x.Model).IsEqualTo(model.Name).And(x => x.Visible)
                            .IsEqualTo(true),
                        Columns.None<DataModelTemplate>().Add(x => x.Name))
                    .ToObjects<DataModelTemplate>().Select(x => x.Name).ToArray());
        }

        public static IEnumerable<ReportExportDefinition> CreateTemplateDefinitions(DataModel model)
        {
            // Determine the list of available templates
            var templates = GetDataModelTemplates(model);
            if (templates.Length > 0)
            {
                // Each option captures its own template name, so the click handler knows which
                // template to look up.
                return templates.Select(x =>
                    new ReportExportDefinition("Email Report", ImageUtils.CreatePreviewWindowButtonContent(x, Lucide.mail_open),
                        ReportExportType.PDF, (b,data)=> DoEmailAction(b, data, x)));
            }
            else
            {
                return new[]
                    {
                        new ReportExportDefinition("Email Report",
                            ImageUtils.CreatePreviewWindowButtonContent("Email", Lucide.mail_open), ReportExportType.PDF,
                            DoEmailReport)
                    };
            }
        }

        /// <summary>
        /// Find the chosen template fresh from the server, always recreate the email. No caching
        /// so anything newly added or edited is picked up.
        /// </summary>
        private static void DoEmailAction(DataModel model, byte[] data, string templateName)
        {
            // Several templates can share a name for a model; ordering by Sequence and taking the
            // first makes the choice deterministic.
            var template = Client
                .Query<DataModelTemplate>(
                    Filter<DataModelTemplate>.Where(x => x.Model).IsEqualTo(model.Name)
                        .And(x => x.Name).IsEqualTo(templateName),
                    null, new SortOrder<DataModelTemplate>(x => x.Sequence))
                .ToObjects<DataModelTemplate>()
                .FirstOrDefault();
            // The name came from a cached list, so the template may have been removed since; the
            // user is warned and no email is created.
            if (template is null)
            {
                MessageWindow.ShowMessage(
                    $"The email template \"{templateName}\" no longer exists for {model.Name}.\n\n" +
                    $"It may have been renamed or deleted. Please check Setup -> Email Templates.",
                    "Template Not Found", MessageWindow.WarningImage);
                return;
            }

            ParseTemplateAndCreateEmail(template, model, data);
        }
        
        private static void ParseTemplateAndCreateEmail(DataModelTemplate template, DataModel model, byte[] data)
        {
            // Line breaks are stripped from single-line fields so multi-line template output
            // collapses into one line.
            var to = DataModelUtils.ParseTemplate(model, template.To).Replace("\n", "").Replace("\r", "");
            var subject = DataModelUtils.ParseTemplate(model, template.Subject).Replace("\n", "").Replace("\r", "");
            var attachmentName = DataModelUtils.ParseTemplate(model, template.AttachmentName).Replace("\n", "")
                .Replace("\r", "");
            var templateText = DataModelUtils.ParseTemplate(model, template.Template);
            // An empty rendered attachment name falls back to the model name.
            if (string.IsNullOrWhiteSpace(attachmentName)) attachmentName = model.Name;
            EmailUtils.CreateEMLFile(attachmentName, data, App.EmployeeEmail, subject, templateText, to, template.IsHtml);
        }
        
        public static void DoEmailReport(DataModel model, byte[] data) {
            var name = DetermineName(model);
            // Uses the same argument order as the template path, with a fixed subject, empty body
            // and to values, and plain text.
            EmailUtils.CreateEMLFile(name, data, App.EmployeeEmail, "Emailing report for " + name, "", "", false);
        }
        
        private static string DetermineName(DataModel model) {
            var name = model.Name;
            // Picking lists take priority: with model "Picking" and first row titled "Bay 4" the
            // name is "Picking - Bay 4", and with no rows it stays the model name.
            if (model.HasTable<PickingList>()) {
                var table = model.GetTable<PickingList>();
                var first = table.Rows.FirstOrDefault();
                if (first != null)
                    name = name + " - " + first.Get<PickingList,string>(x=>x.Title, true);
            }
            else if (model.HasTable<PurchaseOrder>())
            {
                // The model name is replaced, so with no purchase-order rows the result is
                // "Purchase Order " with a trailing space.
                name = "Purchase Order ";
                var table = model.GetTable<PurchaseOrder>();
                if (table.Rows.Count == 1)
                {
                    name += table.Rows.FirstOrDefault().Get<PurchaseOrder,string>(x => x.PONumber, true);
                }
                else if (table.Rows.Count > 1)
                {
                    foreach (var row in table.Rows)
                    {
                        name += row.Get<PurchaseOrder, string>(x => x.PONumber, true) + ", ";
                    }
                    // Trims the final ", ": rows 101 and 102 give "Purchase Order 101, 102".
                    name = name.Substring(0, name.Length - 2);
                }
            }

            return name;
        }
    }
}
