/*
 * Grid of Scriban templates that belong to the data model set through Model. Loads are filtered by
 * that model's name, and new items are stamped with it. An editor handler adds an Edit button to
 * the template, recipient, subject and attachment-name text editors. The button opens a script
 * editor seeded with the current value and offers, for each model table, one loop snippet plus
 * property snippets. Model must be set before items are loaded or created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor;

public class DataModelTemplateGrid : DynamicDataGrid<DataModelTemplate>
{
    private DataModelTemplate[] Items;

    private void DataModelTemplateGrid_OnCustomiseEditor(IDynamicEditorForm sender, DataModelTemplate[] items,
        DynamicGridColumn column, BaseEditor editor)
    {
        if (editor is null)
        {
            return;
        }
        // Only these four text columns get the Edit button, and each of their editors is treated
        // as a TextBoxEditor.
        if (column.ColumnName.Equals("Template")
            || column.ColumnName.Equals("To")
            || column.ColumnName.Equals("Subject")
            || column.ColumnName.Equals("AttachmentName")
            )
        {
            (editor as TextBoxEditor).Buttons = new EditorButton[]
            {
                new EditorButton(items?.FirstOrDefault(), "Edit", 60, (control, item) => {
                    TemplateEditorClicked(sender, control, item);
                })
            };
        }
    }

    private void TemplateEditorClicked(IDynamicEditorForm form, object editor, object item)
    {
        var temp = item as DataModelTemplate;
        // The editor control's column name is the property read from the item and, on OK, written
        // back through the form.
        var list = (editor as TextBoxEditorControl).ColumnName;
        var existing = CoreUtils.GetPropertyValue(temp, list) as string;

        ScriptEditorWindow window = new ScriptEditorWindow(existing, SyntaxLanguage.Scriban);

        var tables = new Dictionary<string, string[]>();

        var taken = new HashSet<string>();
        // Tables are visited in key order, so name clashes resolve the same way each time: the
        // first of two clashing tables gets the plain name.
        foreach (var (tableModelType, tableDataModel) in Model.ModelTables.OrderBy(x => x.Key))
        {
            var variableName = SnippetVariable(tableModelType, taken);

            // Each table's snippet list starts with an empty for-loop over the table, using the
            // derived variable name.
            var contents = new List<string>
            {
                @"{{ for " + variableName + " in " + tableModelType + " }}" + '\n' + '\n' + "{{ end }}"
            };

            if (tableDataModel.Type is not null)
            {
                // Only properties with a non-null, non-NullEditor editor that is not hidden get a
                // snippet, printed as variable.Property.
                foreach (var property in DatabaseSchema.Properties(tableDataModel.Type)
                             .Where(x => x.Editor is not null && x.Editor.GetType() != typeof(NullEditor) && x.Editor.Visible != Visible.Hidden)
                            )
                {
                    contents.Add(@"{{ " + variableName + "." + property.Name + @" }}");
                }
            }

            tables[tableModelType] = contents.ToArray();
        }

        window.Snippets = tables;

        if (window.ShowDialog() == true)
        {
            form.SetEditorValue(list, window.Script);
        }
    }

    /// <summary>
    /// Derives an appropriate variable name to use in a snippet for a given table
    /// </summary>
    private static string SnippetVariable(string tableName, ISet<string> taken)
    {
        // Keeps only letters, digits and underscores and lower-cases the result; an empty result
        // or one starting with a digit gets a leading t, so '2D Items' becomes 't2ditems'.
        var simple = new string(tableName.Where(x => char.IsLetterOrDigit(x) || x == '_').ToArray()).ToLower();
        if (string.IsNullOrEmpty(simple) || char.IsDigit(simple[0]))
        {
            simple = "t" + simple;
        }

        var alternative = simple;
        int next = 2;
        // ISet.Add returns false for a name already taken, so numbered suffixes are tried from 2
        // upward (job, job2, job3); the accepted name is recorded in taken.
        while (!taken.Add(alternative))
        {
            alternative = simple + next++;
        }

        return alternative;
    }

    public DataModel Model { get; set; }


    protected override void Reload(Filters<DataModelTemplate> criteria, Columns<DataModelTemplate> columns, ref SortOrder<DataModelTemplate>? sort, CancellationToken token, Action<CoreTable, Exception?> action)
    {
        criteria.Add(FilterBuilder.IsEqualTo<DataModelTemplate, string>(x => x.Model, Model.Name));
        base.Reload(criteria, columns, ref sort, token, action);
    }

    public override DataModelTemplate CreateItem()
    {
        // New templates start visible and tied to the current model's name.
        var result = base.CreateItem();
        result.Visible = true;
        result.Model = Model.Name;
        return result;
    }
}
