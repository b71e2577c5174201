/*
 * Adds to the report data of form instances of type T a "Form_Data" child table, linked to T by
 * ID, whose columns come from the form's variables and whose rows hold each instance's answers
 * decoded from its stored data. AfterLoad builds that table on the first load and adds one row per
 * instance, preferring storage registered through AddFormData. EvaluateExpression then turns the
 * first rows of the form data, the instance table and the linked entity table into named variables
 * for a CoreExpression, so it needs a completed load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using ObmeLor.Clients;

namespace ObmeLor.Core;

public class DigitalFormReportDataModel<T> : AutoDataModel<T>, IDigitalFormReportDataModel where T:Entity, IRemotable, IPersistent, IDigitalFormInstance, new() 
{
    private Guid? FormId { get; set; }

    public DigitalFormReportDataModel(Filter<T> filter,  Guid? formId= null):base(filter)
    {
        FormId = formId;
    }
    
    public override string Name => "Digital Form Reports";
    
    /// <summary>
    /// Preloaded storage keyed by form instance ID; it takes precedence over the instance's own
    /// FormData and BlobData.
    /// </summary>
    private Dictionary<Guid, DFLoadStorage> FormData { get; set; } = new();

    private CoreTable? FormDataTable { get; set; }
    
    public DigitalFormVariable[] Variables { get; set; }
    
    public void AddFormData(Guid formInstanceID, DFLoadStorage storage)
    {
        // Dictionary.Add throws if the same instance ID is added twice.
        FormData.Add(formInstanceID, storage);
    }

    protected override void CheckRequiredTables(List<string> requiredtables)
    {
        base.CheckRequiredTables(requiredtables);
        requiredtables.Add(TableName<T>());
    }

    private void LoadFormDataTable(Guid formID)
    {
        var table = new CoreTable();
        
        //We must at least add anetry for Parent.ID
        table.Columns.Add(new CoreColumn() {ColumnName = "Parent.ID", DataType = typeof(Guid)});

        // Variables assigned beforehand are used as given; only when unset are they loaded for the
        // form.
        Variables ??= new Client<DigitalFormVariable>().Load(Filter<DigitalFormVariable>.Where(x => x.Form.ID).IsEqualTo(formID));
        foreach (var variable in Variables)
        {
            foreach (var column in variable.GetDisplayColumns().ToArray())
            {
                table.Columns.Add(column);
            }
        }

        FormDataTable = table;
        
        //Links the form data table as a child of T
        AddTable("Form_Data", table, true);
        // Joins rows on T's Entity.ID equal to the Form_Data "Parent.ID" column.
        LinkTable(typeof(T), nameof(Entity.ID), "Form_Data", "Parent.ID");
    }
    private void LoadFormDataIntoRow(CoreRow row, DFLoadStorage data)
    {
        foreach (var variable in Variables)
        {
            // Each variable reads its entry by Code and may give several display values, so one
            // variable can fill more than one column.
            var value = variable.Deserialize(data.GetEntry(variable.Code));
            foreach (var (key, dataValue) in variable.GetDisplayValues(value))
            {
                row[key] = dataValue;
            }
        }
    }

    protected override void AfterLoad(IEnumerable<string> requiredtables)
    {
        base.AfterLoad(requiredtables);
        
        if (FormDataTable == null)
        {
            // The form ID comes from the constructor or else from the first loaded instance's
            // Form.ID, so every row uses that one form's variables.
            LoadFormDataTable(FormId ?? ExtractValues<T, Guid>(x => x.Form.ID).FirstOrDefault());
        }

        var ids = ExtractValues<T, Guid>(x => x.ID);
        var json = ExtractValues<T, string>(x => x.FormData, false).ToList();
        var bin = ExtractValues<T, string>(x => x.BlobData, false).ToList();

        // ids, json and bin are read in the same row order, so idx refers to the same instance in
        // all three.
        for (int idx = 0; idx < json.Count; idx++)
        {
            if (!FormData.TryGetValue(ids[idx], out var storage))
            {
                var formJson = json[idx];
                var formBin = bin[idx];
                storage = DigitalForm.DeserializeFormData(formJson, formBin);
            }

            var row = FormDataTable.NewRow(false);
            row["Parent.ID"] = ids[idx];
            // An instance with no decodable data still gets a row holding only Parent.ID.
            if(storage != null)
                LoadFormDataIntoRow(row, storage);

            FormDataTable.Rows.Add(row);
        }
        
        //Loads the table into the table cache (adding on to the existing table from base.AfterLoad)
        Load(typeof(CoreTable), FormDataTable, requiredtables, "Form_Data");

    }

    public string? EvaluateExpression(string? expression)
    {
        if (string.IsNullOrWhiteSpace(expression))
        {
            return null;
        }
            
            
        var variables = new Dictionary<string, object?>();
        // Only the first row of each table feeds the variables; a form data column "Parent.ID",
        // for example, becomes "Data.Parent.ID".
        var entry = FormDataTable!.Rows.FirstOrDefault();

        foreach (var column in FormDataTable.Columns)
        {
            variables["Data." + column.ColumnName] = entry?[column.ColumnName];
        }

        var instanceTable = GetTable<T>()!;
        var instance = instanceTable.Rows.FirstOrDefault();
        foreach (var column in instanceTable.Columns)
        {
            variables["Form." + column.ColumnName] = instance?[column.ColumnName];
        }

        var interfaceType = typeof(T).GetInterfaces()
            .FirstOrDefault(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(IDigitalFormInstance<>));
        if (interfaceType != null)
        {
            var linkType = CoreUtils.GetSuperclassDefinition(interfaceType.GenericTypeArguments[0], typeof(EntityLink<>));
            if (linkType != null)
            {
                var entityType = linkType.GenericTypeArguments[0];
                // The linked table is named from T's table and the entity's table joined by an
                // underscore, and its variables take the last dot-separated part of the entity
                // name as prefix, so "X.Y.Z" gives "Z.".
                var tableName = TableName(typeof(T)) + "_" + TableName(entityType);
                var dataModelTable = GetDataModelTable(tableName);
                if (dataModelTable != null)
                {
                    var linkedRow = dataModelTable.Table.Rows.FirstOrDefault();
                    foreach (var column in dataModelTable.Table.Columns)
                    {
                        var prefix = CoreUtils.EntityName(entityType).Split('.').Last();
                        // The value is read from the first row of the linked table, and is null
                        // when that table has no rows.
                        variables[prefix + "." + column.ColumnName] = linkedRow?[column.ColumnName];
                    }
                }
            }
        }
            
        var cE = new CoreExpression(expression);
        var value = cE.Evaluate(variables);
        // Null when the expression evaluates to null.
        return value?.ToString();
    }
}
