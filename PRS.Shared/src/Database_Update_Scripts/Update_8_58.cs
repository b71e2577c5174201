/*
 * Migrates stored data in place for database version 8.58. Update opens one provider and runs the
 * steps in a fixed order. It copies TimeSheet Processed dates into Posted and old "...Link"
 * properties into their new link properties. It copies the Requisition tables into the PickingList
 * tables, then rewrites saved filter definitions and grid column layouts that still use "Link."
 * paths. It renames security token descriptors and settings sections and keys, and last turns
 * unconverted QA questions into digital form variables and layouts, re-keying stored answers to
 * them. Most copy steps select only rows whose target is still empty or missing, so a repeated run
 * finds little left to do.
 */
using Selnoto.Classes;

using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Database.SQLite;
using ObmeLor.DynamicGrid;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace PRS.Shared.Database_Update_Scripts;

/// <summary>
/// Only the static helpers and Update are used; the static _filterMaps field is the one piece of
/// state shared between calls, filled by UpdateFilters(IProvider) before CheckFilter reads it.
/// </summary>
internal class Update_8_58 : DatabaseUpdateScript
{
    public override VersionNumber Version => new VersionNumber(8, 58);

    /// <summary>
    /// Copies Processed into Posted for timesheets that have a Processed date but no Posted date;
    /// rows that already have a Posted date keep it.
    /// </summary>
    private static void UpdateTimeSheets(IProvider provider)
    {
        Logger.Send(LogType.Information, "", $"Migrating TimeSheet.Processed -> TimeSheet.Posted");
        // On SQLite one UPDATE statement does the copy inside the database without loading rows;
        // here an unset date is tested as SQL NULL, while the query path below tests
        // DateTime.MinValue.
        if (provider is SQLiteProvider sqpro)
        {
            var sql =
                $"update timesheet set [posted]=[processed] where [processed] is not null and [posted] is null";
            sqpro.Update(sql);
        }
        else
        {
            // Only ID and the two dates are loaded, which is all the copy needs.
            var timesheets = provider.Query<TimeSheet>(
                Filter<TimeSheet>.Where(x => x.Processed)
                    .IsNotEqualTo(DateTime.MinValue)
                    .And(x => x.Posted)
                    .IsEqualTo(DateTime.MinValue),
                Columns.None<TimeSheet>()
                    .Add(x => x.ID).Add(x => x.Processed).Add(x => x.Posted)
            ).ToArray<TimeSheet>();
            // Nothing to migrate: log completion and stop before any chunking or saving.
            if (timesheets.Length == 0)
            {
                Logger.Send(LogType.Information, "", $"Migrating TimeSheet.Processed -> TimeSheet.Posted: Done");
                return;
            }

            Logger.Send(LogType.Information, "", $"Migrating TimeSheet.Processed -> TimeSheet.Posted: {timesheets.Length} items");

            // Rows are changed and saved 200 at a time; the callback logs the progress percentage
            // it is given, formatted to two decimals, e.g. "37.50%".
            Utils.Utils.ProcessInChunks(timesheets, chunk =>
            {
                foreach (var timesheet in chunk)
                {
                    timesheet.Posted = timesheet.Processed;
                }

                provider.Save(chunk);
            }, 200, convert: (double percentage) => Logger.Send(LogType.Information, "", $"Migrating TimeSheet.Processed: {percentage:F2}%"));
        }
    }

    /// <summary>
    /// Copies the ID held in link fromLink into link toLink on every T row where the source ID is
    /// set and the target ID is empty. Both columns are built as the link's ID sub-column, and
    /// their Property text is used both in log messages and as the bracketed column name in the SQL
    /// path. The table name is typeof(T).Name.
    /// </summary>
    private static void ConvertLink<T>(IProvider provider, string fromLink, string toLink)
        where T : Entity, new()
    {
        var fromColumn = new Column<T>(fromLink)
            .SubColumn(new Column<IEntityLink>(x => x.ID!));

        var toColumn = new Column<T>(toLink)
            .SubColumn(new Column<IEntityLink>(x => x.ID!));

        // On SQLite the copy is one UPDATE run in the database, testing NULL for the empty target
        // and a non-null source.
        if (provider is SQLiteProvider sqpro)
        {
            Logger.Send(LogType.Information, "", $"Migrating {typeof(T).Name}.{fromColumn.Property} -> {typeof(T).Name}.{toColumn.Property}");
            var sql = $"update {typeof(T).Name} set [{toColumn.Property}]=[{fromColumn.Property}] where [{fromColumn.Property}] is not null and [{toColumn.Property}] is null";
            sqpro.Update(sql);
            return;
        }

        // Other providers treat Guid.Empty as an unset link; the query loads the ID and both link
        // IDs, enough to copy and save.
        var ts = provider.Query<T>(
            Filter<T>.Where<Guid>(fromColumn).IsNotEqualTo(Guid.Empty)
                .And<Guid>(toColumn)
                .IsEqualTo(Guid.Empty),
            Columns.None<T>()
               .Add(x => x.ID!)
               .Add(toColumn)
               .Add(fromColumn)
        )
           .ToArray<T>();

        // No matching rows: return without logging, unlike the SQLite branch which always logs.
        if (ts.Length == 0)
            return;


        Logger.Send(LogType.Information, "", $"Migrating {typeof(T).Name}.{fromColumn.Property} -> {typeof(T).Name}.{toColumn.Property}: {ts.Length} items");

        // No chunk size is passed here, so ProcessInChunks uses its own default.
        Utils.Utils.ProcessInChunks(ts, chunk =>
        {
            foreach (var item in chunk)
            {
                // While observing is off the setter is not tracked, so the old target value is
                // read first and registered by hand as the original value; this keeps the target
                // recorded as changed from its earlier value when the chunk is saved.
                item.SetObserving(false);
                var to = toColumn.PropertyDefinition.Getter()(item);
                toColumn.PropertyDefinition.Setter()(item, fromColumn.PropertyDefinition.Getter()(item));
                item.SetOriginalValue(toColumn.Property, to);
                item.SetObserving(true);
            }

            provider.Save(chunk);
        }, convert: (double percentage) => Logger.Send(LogType.Information, "", $"Migrating {typeof(T).Name}.{fromColumn.Property}: {percentage:F2}%"));
    }

    /// <summary>
    /// Overload for links of different types, such as QAFormLink to DigitalFormLink; the
    /// expressions become dotted property names, e.g. x =&gt; x.QAForm gives "QAForm", and the
    /// string overload does the work.
    /// </summary>
    private static void ConvertLink<T, TFromLink, TToLink>(IProvider provider, Expression<Func<T, TFromLink>> fromLink, Expression<Func<T, TToLink>> toLink) 
        where T : Entity, new() 
        where TFromLink : IEntityLink
        where TToLink: IEntityLink
    {
        var fromProperty = CoreUtils.GetFullPropertyName(fromLink, ".");
        var toProperty = CoreUtils.GetFullPropertyName(toLink, ".");
        ConvertLink<T>(provider, fromProperty, toProperty);
    }

    /// <summary>
    /// Shortcut for the usual case where old and new links have the same link type.
    /// </summary>
    private static void ConvertLink<T, TLink>(IProvider provider, Expression<Func<T, TLink>> fromLink, Expression<Func<T, TLink>> toLink)
        where T : Entity, new()
        where TLink : IEntityLink
    {
        ConvertLink<T, TLink, TLink>(provider, fromLink, toLink);
    }


    // Format a string as a string literal
    private static string QuoteString(string str)
    {
        // Backslashes are escaped before quotes; the other order would double the backslashes just
        // added for quotes. Example: a"b\ becomes "a\"b\\".
        return "\"" + str.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// Turns each QA form's unconverted questions into digital form variables plus one generated
    /// mobile layout per form. Questions are grouped by form and sorted by Sequence. Each
    /// answerable question becomes a numbered row with a label and an input field bound to a new
    /// variable. The question-ID-to-code mapping is then used to copy answers already stored in
    /// form instances under the new variable codes.
    /// </summary>
    private static void ConvertQAQuestions(IProvider provider)
    {
        var qaQuestions = provider
            .Query<QAQuestion>(
                Filter<QAQuestion>.Where(x => x.Converted).IsEqualTo(false), 
                Columns.None<QAQuestion>()
                    .Add(x => x.ID)
                    .Add(x => x.Converted)
                    .Add(x => x.Code)
                    .Add(x => x.Question)
                    .Add(x => x.Section)
                    .Add(x => x.Description)
                    .Add(x => x.Answer)
                    .Add(x => x.Parameters)
                    .Add(x => x.Sequence)
                    .Add(x => x.Form.ID))
            .ToObjects<QAQuestion>()
            .GroupBy(x => x.Form.ID)
            .Select(x => new { FormID = x.Key, Questions = x.OrderBy(a => a.Sequence).ToList() })
            .ToList();

        // The count logged is the number of forms (groups), not of questions.
        Logger.Send(LogType.Information, "", $"Converting {qaQuestions.Count} QA forms into DigitalForms");

        // Highest existing variable Sequence per form, so new variables are numbered after any the
        // form already has; forms without variables are absent from the dictionary.
        var latestVariable = provider.Query<DigitalFormVariable>(
            Filter<DigitalFormVariable>.Where(x => x.Form.ID).InList(qaQuestions.ToArray(x => x.FormID)),
            Columns.None<DigitalFormVariable>()
                .Add(x => x.Form.ID)
                .Add(x => x.Sequence))
            .ToObjects<DigitalFormVariable>()
            .GroupBy(x => x.Form.ID)
            .ToDictionary(x => x.Key, x => x.Max(a => a.Sequence));

        // Form ID to (question ID to new variable code); filled while building layouts and read by
        // the form-instance update at the end.
        var variableMappings = new Dictionary<Guid, Dictionary<Guid, string>>();

        var newVariables = new List<DigitalFormVariable>();

        var newLayouts = new List<DigitalFormLayout>();

        foreach (var form in qaQuestions)
        {
            // find latest variable
            if (!latestVariable.TryGetValue(form.FormID, out long seq))
            {
                seq = 0;
            }
            else seq++;

            // Column 1 ("Auto") holds the question number and column 2 ("*") the question text;
            // the width of column 3, for the fields, is added after the rows are known.
            var layout = new DFLayout();
            layout.ColumnWidths.Add("Auto");
            layout.ColumnWidths.Add("*");

            // Codes already given out for this form in this run; GenerateCode appends 1, 2, ...
            // until the code is unused, e.g. with "Number" and "Number1" taken, "Number" becomes
            // "Number2".
            var codes = new HashSet<string>();
            string GenerateCode(string code)
            {
                var originalCode = code;
                int codeNumber = 1;
                while (codes.Contains(code))
                {
                    code = $"{originalCode}{codeNumber}";
                    codeNumber++;
                }

                return code;
            }


            // Creates this form's question-to-code map on first use.
            var varlookup = variableMappings.GetValueOrAdd(form.FormID);

            // numOptions tracks the largest option count of any Choice question and sizes column
            // 3; n numbers only the answerable questions.
            int numOptions = 0;
            int n = 1;
            foreach (var question in form.Questions)
            {
                // The row is added before Count is read, so row indexes start at 1: the first
                // question sits on row 1.
                layout.RowHeights.Add("Auto");

                var row = layout.RowHeights.Count;

                // Comment questions become a centred heading spanning columns 1 to 3; they get no
                // variable, no field and no number, so n is not advanced.
                if (question.Answer == QAAnswer.Comment)
                {
                    var label = new DFLayoutLabel()
                    {
                        Caption = question.Question,
                        Row = row,
                        Column = 1,
                        ColumnSpan = 3,
                    };

                    label.Style.HorizontalTextAlignment = DFLayoutAlignment.Center;

                    layout.Elements.Add(label);
                }
                else
                {
                    // Answerable question: number label in column 1, question text in column 2,
                    // input field in column 3 further down.
                    var num = new DFLayoutLabel() { Caption = n.ToString(), Row = row, Column = 1 };
                    var label = new DFLayoutLabel() { Caption = question.Question, Row = row, Column = 2 };
                    layout.Elements.Add(num);
                    layout.Elements.Add(label);

                    var variable = new DigitalFormVariable();
                    // Each new variable takes the next sequence for this form, then seq moves on.
                    variable.Form.CopyFrom(question.Form);
                    variable.Sequence = seq++;
                    // The question's Code is used unless blank, in which case the answer kind's
                    // name (e.g. "Choice") is the base; either way it is made unique within the
                    // form.
                    var code = GenerateCode(CoreUtils.NotWhiteSpaceOr(question.Code, question.Answer.ToString()));
                    var parameters = question.ParseParameters();
                    Type type;
                    DFLayoutFieldProperties properties;


                    switch (question.Answer)
                    {
                        // Choice questions become radio-button option fields; the Options and
                        // Colors parameters are comma-separated lists, trimmed item by item.
                        case QAAnswer.Choice:
                            var mcOptions = parameters["Options"].Split(',').ToArray(x => x.Trim());
                            var mcColours = parameters["Colors"].Split(',').ToArray(x => x.Trim());
                            var mcDefault = parameters["Default"].Trim();
                            type = typeof(DFLayoutOptionField);
                            var mcProperties = new DFLayoutOptionFieldProperties()
                            {
                                Default = mcDefault,
                                OptionType = DFLayoutOptionType.Radio,
                                Options = DFLayoutOptionFieldProperties.WriteOptions(mcOptions),
                            };
                            // Builds nested If expressions, each option wrapping the previous
                            // result as its else branch and ending in null. Example: Yes/No with
                            // Green/Red gives If([code] == "No", "Red", If([code] == "Yes",
                            // "Green", null)). Zip stops at the shorter list, so options without a
                            // colour get none.
                            var colourExpr = "null";
                            foreach (var (mco, mcc) in mcOptions.Zip(mcColours))
                            {
                                colourExpr = $"If([{code}] == {QuoteString(mco)}, {QuoteString(mcc)}, {colourExpr})";
                            }
                            mcProperties.ColourExpression = colourExpr;

                            numOptions = Math.Max(numOptions, mcOptions.Length);

                            properties = mcProperties;

                            break;

                        // Number questions become double fields; a Default that does not parse as
                        // a double gives 0.0.
                        case QAAnswer.Number:
                            var numDefault = parameters["Default"];
                            type = typeof(DFLayoutDoubleField);
                            properties = new DFLayoutDoubleFieldProperties()
                            {
                                Default = double.TryParse(numDefault, out var value) ? value : 0.0
                            };
                            break;
                        case QAAnswer.Text:
                            var textDefault = parameters["Default"];
                            type = typeof(DFLayoutStringField);
                            properties = new DFLayoutStringFieldProperties()
                            {
                                Default = textDefault
                            };
                            break;
                        // Combo questions become drop-down option fields; their options are split
                        // on commas without trimming.
                        case QAAnswer.Combo:
                            var ynOptions = parameters["Options"].Split(',');
                            var ynDefault = parameters["Default"];
                            type = typeof(DFLayoutOptionField);
                            properties = new DFLayoutOptionFieldProperties()
                            {
                                Default = ynDefault,
                                OptionType = DFLayoutOptionType.Combo,
                                Options = DFLayoutOptionFieldProperties.WriteOptions(ynOptions),
                            };
                            break;

                        // Any other answer kind halts the whole update with an exception; Comment
                        // never reaches here because it is handled above.
                        default: throw new Exception($"Impossible");
                    }

                    // Description falls back to the question text; a field is required exactly
                    // when there is no non-blank Default parameter, e.g. Default "" makes it
                    // required.
                    properties.Code = code;
                    properties.Description = CoreUtils.NotWhiteSpaceOr(question.Description, question.Question);
                    properties.Required = CoreUtils.IsNullOrWhiteSpace(parameters.GetValueOrDefault("Default"));

                    // variable.Code is read after SaveProperties, so the code written into
                    // properties above is the one recorded in the mapping, the used-code set and
                    // the field name.
                    variable.SaveProperties(type, properties);

                    varlookup.Add(question.ID, variable.Code);
                    codes.Add(variable.Code);

                    // The field instance comes from the variable's field type, is named by the
                    // code so it binds to that variable, and always goes in column 3.
                    var field = Activator.CreateInstance(variable.FieldType()) as DFLayoutField;
                    field.Name = variable.Code;
                    field.Row = row;
                    field.Column = 3;

                    layout.Elements.Add(field);

                    newVariables.Add(variable);

                    n++;
                }

                // Every question, comments included, is flagged so a later run skips it; the flag
                // reaches the database only through the save after the loop.
                question.Converted = true;
            }

            // Field column width is 80 per option with a floor of 150, e.g. 3 options gives 240,
            // while 1 option or no Choice questions gives 150.
            layout.ColumnWidths.Add(Math.Max(150, numOptions * 80).ToString());

            // add layout
            var layoutObj = new DigitalFormLayout();
            // The generated layout is attached to the QA form's own ID and stored as an active
            // mobile layout.
            layoutObj.Form.ID = form.FormID;
            layoutObj.Layout = layout.SaveLayout();
            layoutObj.Description = "Generated from QA form";
            layoutObj.Type = DFLayoutType.Mobile;
            layoutObj.Active = true;
            newLayouts.Add(layoutObj);
        }

        // save the new variables
        provider.Save(newVariables);
        // Variables and layouts for all forms are saved together, then the questions with their
        // Converted flag.
        provider.Save(newLayouts);

        // save the questios with an update
        provider.Save(qaQuestions.SelectMany(x => x.Questions));

        // The first callback returns false for every form. The second runs for each stored
        // instance of the listed forms and skips forms without a mapping. For each stored entry
        // whose key parses as a GUID found in the mapping, it adds the value, as trimmed text,
        // under the variable code. The GUID entries are left in place. Returning true marks the
        // instance for saving.
        FormUpdater.UpdateAllForms(
            (form, variables) => false,
            (formType, instance, form, variables) =>
            {
                if (!variableMappings.TryGetValue(form.ID, out var mapping))
                {
                    return false;
                }

                var storage = DigitalForm.DeserializeFormSaveData(instance) ?? new();

                // The stored items are copied to an array first, so the loop walks a fixed list
                // while AddValue writes into storage.
                foreach (var (x, value) in storage.ToLoadStorage().Items().ToArray())
                {
                    if (Guid.TryParse(x, out var id) && mapping.TryGetValue(id, out var variableCode))
                    {
                        storage.AddValue(variableCode,value?.ToString()?.Trim());
                    }
                }

                DigitalForm.SerializeFormData(instance, storage);

                return true;


            }, 100, FilterBuilder.InList(Filter<DigitalForm>.Where(x => x.ID), qaQuestions.ToArray(x => x.FormID)));
    }

    /// <summary>
    /// Pairs a source property on TFrom with a target property on TTo, with an optional value
    /// converter; a null Map means the value is copied unchanged.
    /// </summary>
    private class ExtraMap<TFrom, TTo> : IExtraMap
    {
        Type IExtraMap.TFrom => typeof(TFrom);

        Type IExtraMap.TTo => typeof(TTo);

        public IProperty From { get; }

        public IProperty To { get; }

        public ExtraMap(Expression<Func<TFrom, object?>> from, Expression<Func<TTo, object?>> to)
            : this(
                DatabaseSchema.PropertyStrict(from),
                DatabaseSchema.PropertyStrict(to))
        { }

        public ExtraMap(IProperty from, IProperty to)
        {
            From = from;
            To = to;
        }

        /// <summary>
        /// Wraps a typed converter: a value that is not a TFromValue, null included, becomes null
        /// instead of reaching map.
        /// </summary>
        public static ExtraMap<TFrom, TTo> New<TFromValue, TToValue>(Expression<Func<TFrom, TFromValue?>> from, Expression<Func<TTo, TToValue?>> to, Func<TFromValue, TToValue> map)
            => new(DatabaseSchema.PropertyStrict(from), DatabaseSchema.PropertyStrict(to))
            {
                Map = x => (x is TFromValue f) ? map(f) : default
            };

        public Func<object?, object?>? Map { get; init; } = null;
    }

    /// <summary>
    /// Copies every TFrom row whose ID is not yet in TTo into a new TTo row with the same ID, so
    /// links holding the old ID find the copy. Extra maps come first. Every other local TFrom
    /// property with a same-named TTo property is then copied as-is. Properties missing on TTo are
    /// skipped and a type mismatch throws. Grid column settings keys and auto security tokens are
    /// renamed afterwards.
    /// </summary>
    private static void RenameTable<TFrom, TTo>(IProvider provider, List<ExtraMap<TFrom, TTo>>? extraMaps = null)
        where TFrom : Entity, new()
        where TTo : Entity, new()
    {
        extraMaps = extraMaps ?? new();
        // Holds the source property names already covered by an extra map, so the name-matching
        // pass below does not add them a second time.
        var hashTo = new HashSet<string>();
        var maps = new List<(IProperty from, IProperty to, Func<object?, object?>?)>();
        foreach (var extramap in extraMaps)
        {
            hashTo.Add(extramap.From.Name);
            maps.Add((extramap.From, extramap.To, extramap.Map));
        }

        foreach (var fromProp in DatabaseSchema.LocalProperties(typeof(TFrom)))
        {
            if (hashTo.Contains(fromProp.Name))
            {
                continue;
            }

            var toProp = DatabaseSchema.Property(typeof(TTo), fromProp.Name);

            if (toProp == null)
            {
                continue;
            }

            if (fromProp.PropertyType != toProp.PropertyType)
            {
                throw new Exception($"Cannot migrate {typeof(TFrom).Name}.{fromProp.Name} -> {typeof(TTo).Name}.{toProp.Name}: type mismatch");
            }



            maps.Add((fromProp, toProp, null));
        }

        // Selects TFrom rows whose ID does not appear among any TTo IDs; rows copied by an earlier
        // run are left out.
        var onlyFromTFrom = Filter<TFrom>.Where(x => x.ID);
        Filter<TTo> allTTo = Filter.All<TTo>();


        var toProvider = provider;

        var filter = onlyFromTFrom.NotInQuery(allTTo, x => x.ID);

        // Loads the ID plus exactly the source properties that the maps read.
        var columns = Columns.None<TFrom>()
            .Add(x => x.ID)
            .Add(maps.Select(x => new Column<TFrom>(x.Item1)));

        var itemsToMigrate = provider.Query(filter, columns).ToArray<TFrom>();

        if (itemsToMigrate.Length == 0)
        {
            return;
        }

        Logger.Send(LogType.Information, "", $"Migrating {typeof(TFrom).Name} -> {typeof(TTo).Name}: {itemsToMigrate.Length} items");

        Utils.Utils.ProcessInChunks(itemsToMigrate, chunk =>
        {
            var toList = new List<TTo>();

            foreach (var fromItem in chunk)
            {
                // Observing is off while the new row is filled, and the source ID is reused as the
                // new row's ID.
                var toItem = new TTo();
                toItem.SetObserving(false);
                toItem.ID = fromItem.ID;

                foreach (var (fromProp, toProp, map) in maps)
                {
                    if (map != null)
                    {
                        toProp.Setter()(toItem, map(fromProp.Getter()(fromItem)));
                    }
                    else
                    {
                        toProp.Setter()(toItem, fromProp.Getter()(fromItem));
                    }
                }


                toItem.SetObserving(true);

                toList.Add(toItem);
            }

            toProvider.Save(toList);
        }, convert: (double percentage) => Logger.Send(LogType.Information, "", $"Migrating {typeof(TFrom).Name}: {percentage:F2}%"));

        // Grid column settings keyed by the old type name are moved to the new name, e.g.
        // "Requisition" to "PickingList", plus the ":DirectEdit" variant.
        ConvertColumnsTag(provider, typeof(TFrom).Name, typeof(TTo).Name);

        UpdateAutoSecurityTokens<TFrom, TTo>(provider);
    }

    /// <summary>
    /// Runs every link conversion, then the Requisition-to-PickingList table copies; the links on
    /// Requisition and RequisitionItem are converted first, so the copied rows carry the new links.
    /// </summary>
    private static void ConvertLinks(IProvider provider)
    {
        //Convert JobLink
        ConvertLink<Assignment, JobLink>(provider, x=> x.JobLink, x => x.Job);
        ConvertLink<EquipmentAssignment, JobLink>(provider, x => x.JobLink, x => x.Job);
        ConvertLink<Kanban, JobLink>(provider, x => x.JobLink, x => x.Job);
        ConvertLink<Requisition, JobLink>(provider, x => x.JobLink, x => x.Job);
        ConvertLink<RequisitionItem, JobLink>(provider, x => x.JobLink, x => x.Job);
        ConvertLink<Setout, JobLink>(provider, x => x.JobLink, x => x.Job);
        ConvertLink<JobBillOfMaterialsActivity, JobLink>(provider, x => x.JobLink, x => x.Job);

        ConvertLink<ManufacturingSection, QAFormLink, DigitalFormLink>(provider, x => x.QAForm, x => x.DigitalForm);
        ConvertLink<ManufacturingTemplateStage, QAFormLink, DigitalFormLink>(provider, x => x.QAForm, x => x.DigitalForm);

        // get the convert entity link generic methods with one generic type parameter
        var convertLinkTGen =
            typeof(Update_8_58)
                .GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
                .Where(x => x.Name == nameof(ConvertLink) && x.IsGenericMethod && x.GetGenericArguments().Length == 1)
                .First();

        // for each type of entity that implements IEntityDocument, convert
        foreach (var type in DbFactory.ProviderFactory.Types.Where(x => x.HasInterface(typeof(IEntityDocument))))
        {
            var collapsedGeneric = convertLinkTGen.MakeGenericMethod(type);

            var fromEntityLink = DatabaseSchema.PropertyStrict<IEntityDocument>(type, x => x.EntityLink!);
            var toEntityLink = DatabaseSchema.PropertyStrict<IEntityDocument>(type, x => x.Entity!);

            collapsedGeneric.Invoke(null, [provider, fromEntityLink.Name, toEntityLink.Name]);

            var fromDocumentLink = DatabaseSchema.PropertyStrict<IEntityDocument>(type, x => x.DocumentLink!);
            var toDocumentLink = DatabaseSchema.PropertyStrict<IEntityDocument>(type, x => x.Document!);

            collapsedGeneric.Invoke(null, [provider, fromDocumentLink.Name, toDocumentLink.Name]);
        }

        // convert Locality
        // types that inherit from a LocalityLink
        foreach (var type in DbFactory.ProviderFactory.Types)
        {
            MethodInfo? collapsedGeneric = null;
            foreach (var property in DatabaseSchema.LocalProperties(type))
            {
                if (property.Parent == null || property.Parent.PropertyType != typeof(LocalityLink) || property.Parent.Parent == null || property.Parent.Parent.PropertyType != typeof(Address))
                {
                    continue;
                }
                var address = property.Parent.Parent;
                
                // The closed generic method is built once per type, and only when a matching
                // property is found.
                collapsedGeneric ??= convertLinkTGen.MakeGenericMethod(type);

                var fromLocalityLink = DatabaseSchema.PropertyStrict(type, $"{address.Name}.LocalityLink");
                var toLocalityLink = DatabaseSchema.PropertyStrict(type, $"{address.Name}.Locality");

                collapsedGeneric.Invoke(null, [provider, fromLocalityLink.Name, toLocalityLink.Name]);
            }           
        }

        // Convert EmployeeLinks
        ConvertLink<Schedule, EmployeeLink>(provider, x => x.EmployeeLink, x => x.Employee);
        ConvertLink<Schedule, EmployeeLink>(provider, x => x.ManagerLink, x => x.Manager);
        ConvertLink<Assignment, EmployeeLink>(provider, x => x.EmployeeLink, x => x.Employee);
        ConvertLink<Assignment, AssignmentActivityLink>(provider, x => x.ActivityLink, x => x.Activity);
        ConvertLink<Assignment, LeaveRequestLink>(provider, x => x.LeaveRequestLink, x => x.LeaveRequest);
        ConvertLink<Bill, SupplierLink>(provider, x => x.SupplierLink, x => x.Supplier);
        ConvertLink<BillLine, BillLink>(provider, x => x.BillLink, x => x.Bill);
        ConvertLink<DeliveryItem, JobLink>(provider, x => x.JobLink, x => x.Job);
        ConvertLink<DeliveryItem, ManufacturingPacketLink>(provider, x => x.ManufacturingPacketLink, x => x.ManufacturingPacket);
        ConvertLink<DeliveryItem, RequisitionLink, PickingListLink>(provider, x => x.RequisitionLink, x => x.PickingList);
        ConvertLink<DeliveryItem, SetoutLink>(provider, x => x.SetoutLink, x => x.Setout);
        ConvertLink<DeliveryItem, ShipmentLink>(provider, x => x.ShipmentLink, x => x.Shipment);
        ConvertLink<Employee, UserLink>(provider, x => x.UserLink, x => x.User);
        ConvertLink<Employee, OvertimeRuleLink>(provider, x => x.OvertimeRuleLink, x => x.OvertimeRule);
        ConvertLink<EmployeeRole, EmployeeLink>(provider, x => x.EmployeeLink, x => x.Employee);
        ConvertLink<EmployeeRole, RoleLink>(provider, x => x.RoleLink, x => x.Role);
        ConvertLink<Equipment, EquipmentGroupLink>(provider, x => x.GroupLink, x => x.Group);
        ConvertLink<Equipment, GPSTrackerLink>(provider, x => x.TrackerLink, x => x.Tracker);
        ConvertLink<Invoice, JobLink>(provider, x => x.JobLink, x => x.Job);
        ConvertLink<Invoice, CustomerLink>(provider, x => x.CustomerLink, x => x.Customer);
        ConvertLink<InvoiceLine, InvoiceLink>(provider, x => x.InvoiceLink, x => x.Invoice);
        ConvertLink<Job, ScheduleLink>(provider, x => x.ScheduleLink, x => x.Schedule);
        ConvertLink<JobActivity, AssignmentActivityLink>(provider, x => x.ActivityLink, x => x.Activity);
        ConvertLink<JobBillOfMaterialsActivity, AssignmentActivityLink>(provider, x => x.ActivityLink, x => x.Activity);
        ConvertLink<JobEmployee, JobLink>(provider, x => x.JobLink, x => x.Job);
        ConvertLink<JobEmployee, EmployeeLink>(provider, x => x.EmployeeLink, x => x.Employee);
        ConvertLink<JobEquipment, JobLink>(provider, x => x.JobLink, x => x.Job);
        ConvertLink<JobEquipment, EquipmentLink>(provider, x => x.EquipmentLink, x => x.Equipment);
        ConvertLink<JobTracker, JobLink>(provider, x => x.JobLink, x => x.Job);
        ConvertLink<JobTracker, GPSTrackerLink>(provider, x => x.TrackerLink, x => x.Tracker);
        ConvertLink<JobITP, EmployeeLink>(provider, x => x.EmployeeLink, x => x.Employee);
        ConvertLink<Kanban, EmployeeLink>(provider, x => x.EmployeeLink, x => x.Employee);
        ConvertLink<Kanban, EmployeeLink>(provider, x => x.ManagerLink, x => x.Manager);
        ConvertLink<Kanban, ScheduleLink>(provider, x => x.ScheduleLink, x => x.Schedule);
        ConvertLink<LeaveRequest, EmployeeLink>(provider, x => x.EmployeeLink, x => x.Employee);
        ConvertLink<ManufacturingPacket, SetoutLink>(provider, x => x.SetoutLink, x => x.Setout);
        ConvertLink<ManufacturingPacket, ManufacturingTemplateLink>(provider, x => x.ManufacturingTemplateLink, x => x.ManufacturingTemplate);
        ConvertLink<ManufacturingPacket, ManufacturingPacketStageLink>(provider, x => x.StageLink, x => x.Stage);
        ConvertLink<ManufacturingPacketStage, ManufacturingSectionLink>(provider, x => x.ManufacturingSectionLink, x => x.ManufacturingSection);
        ConvertLink<ManufacturingPacketComponent, RequisitionLink, PickingListLink>(provider, x => x.Requisition, x => x.PickingList);
        ConvertLink<BillPayment, BillLink>(provider, x => x.BillLink, x => x.Bill);
        ConvertLink<BillPayment, PaymentLink>(provider, x => x.PaymentLink, x => x.Payment);
        ConvertLink<Payment, SupplierLink>(provider, x => x.SupplierLink, x => x.Supplier);
        ConvertLink<Payment, PaymentTypeLink>(provider, x => x.PaymentTypeLink, x => x.PaymentType);
        ConvertLink<PurchaseOrder, SupplierLink>(provider, x => x.SupplierLink, x => x.Supplier);
        ConvertLink<PurchaseOrderItem, PurchaseOrderLink>(provider, x => x.PurchaseOrderLink, x => x.PurchaseOrder);
        ConvertLink<InvoiceReceipt, InvoiceLink>(provider, x => x.InvoiceLink, x => x.Invoice);
        ConvertLink<InvoiceReceipt, ReceiptLink>(provider, x => x.ReceiptLink, x => x.Receipt);
        ConvertLink<Receipt, CustomerLink>(provider, x => x.CustomerLink, x => x.Customer);
        ConvertLink<Receipt, ReceiptTypeLink>(provider, x => x.ReceiptTypeLink, x => x.ReceiptType);
        ConvertLink<RequisitionItem, RequisitionLink>(provider, x => x.RequisitionLink, x => x.Requisition);
        ConvertLink<Shipment, GPSTrackerLink>(provider, x => x.TrackerLink, x => x.Tracker);
        ConvertLink<SupplierProduct, SupplierLink>(provider, x => x.SupplierLink, x => x.Supplier);
        ConvertLink<StockMovementBatch, RequisitionLink, PickingListLink>(provider, x => x.Requisition, x => x.PickingList);
        ConvertLink<EmployeeTeam, EmployeeLink>(provider, x => x.EmployeeLink, x => x.Employee);
        ConvertLink<EmployeeTeam, TeamLink>(provider, x => x.TeamLink, x => x.Team);
        ConvertLink<TimeSheet, EmployeeLink>(provider, x => x.EmployeeLink, x => x.Employee);
        ConvertLink<TimeSheet, JobLink>(provider, x => x.JobLink, x => x.Job);
        ConvertLink<TimeSheet, TimeSheetActivityLink>(provider, x => x.ActivityLink, x => x.Activity);
        ConvertLink<TimeSheet, LeaveRequestLink>(provider, x => x.LeaveRequestLink, x => x.LeaveRequest);
        ConvertLink<TimeSheet, StandardLeaveLink>(provider, x => x.StandardLeaveLink, x => x.StandardLeave);

        // Copies run after all link conversions above; RequisitionItem needs an extra map because
        // its Requisition link becomes PickingList, which name matching would not find.
        RenameTable<Requisition, PickingList>(provider);

        RenameTable(provider, [
            new ExtraMap<RequisitionItem, PickingListItem>(x => x.Requisition.ID, x => x.PickingList.ID)]);
        RenameTable<RequisitionDestination, PickingListDestination>(provider);
        RenameTable<RequisitionDocument, PickingListDocument>(provider);
        RenameTable<RequisitionKanban, PickingListKanban>(provider);
    }

    /// <summary>
    /// Non-generic view of ExtraMap, so maps of different entity types can share one dictionary.
    /// </summary>
    private interface IExtraMap
    {
        Type TFrom { get; }
        Type TTo { get; }

        IProperty From { get; }
        IProperty To { get; }

        Func<object?,object?>? Map { get; }
    }

    /// <summary>
    /// The one filter map turns filters on Kanban "Category" into filters on Status. Exact,
    /// case-sensitive matches give the statuses, e.g. "In Progress" to InProgress and "Complete" to
    /// Completed. Blank, "Open", any other text or a non-string value give Open.
    /// </summary>
    private static IExtraMap[] GetFilterMaps()
        => [
            new ExtraMap<Kanban,Kanban>(
                DatabaseSchema.PropertyStrict(typeof(Kanban), "Category"),
                DatabaseSchema.PropertyStrict<Kanban>(x => x.Status))
            {
                Map = (x) => x switch
                {
                   string s when string.IsNullOrWhiteSpace(s) || s.Equals("Open") => KanbanStatus.Open,
                   string s when s.Equals("In Progress") => KanbanStatus.InProgress,
                   string s when s.Equals("Waiting") => KanbanStatus.Waiting,
                   string s when s.Equals("Complete") => KanbanStatus.Completed,
                   _ => KanbanStatus.Open,
                }
            }
        ];

    /// <summary>
    /// Source entity type, then source property name, to its map; rebuilt by
    /// UpdateFilters(IProvider) before the per-settings passes use it.
    /// </summary>
    private static Dictionary<Type,Dictionary<string,IExtraMap>> _filterMaps = new();

    /// <summary>
    /// Rewrites one filter node and, recursively, its And and Or children, returning true if any
    /// node changed. A mapped property is renamed to the target. Its value becomes the converted
    /// value when the filter type can hold it, is left as-is when it cannot, and is cleared when
    /// the converter gives null or there is none. Example: Category == "Waiting" becomes Status ==
    /// KanbanStatus.Waiting.
    /// </summary>
    private static bool CheckFilter(IFilter filter, Dictionary<string,IExtraMap>? maps)
    {
        bool changed = false;
        if (maps != null && maps.TryGetValue(filter.Property, out var map))
        {
            filter.Property = map.To.Name;
            changed = true;

            if (map.Map?.Invoke(filter.Value) is {} mapValue)
            {
                if (filter.Type.IsAssignableFrom(mapValue.GetType()))
                {
                    filter.Value = mapValue;
                    changed = true;
                }
            }
            else
            {
                filter.Value = null;
                changed = true;
            }
            
        }

        // Only a node untouched by a map gets the "Link." path rewrite.
        if (!changed)
        {
            if (ConvertColumnName(filter.Type, filter.Property) is {} filterPropName)
            {
                filter.Property = filterPropName;
                changed = true;
            }
        }

        foreach (var andFilter in filter.Ands)
        {
            changed |= CheckFilter(andFilter, maps);
        }

        foreach (var orFilter in filter.Ors)
        {
            changed |= CheckFilter(orFilter, maps);
        }

        return changed;
    }


    /// <summary>
    /// Rewrites the "CoreFilterDefinitions" settings of type T. The entity comes from the key's
    /// last dot-separated part, e.g. "Grid.Kanban" gives Kanban. Each definition's filter is
    /// deserialised, remapped by CheckFilter and re-serialised if changed. A setting is saved only
    /// when at least one of its filters changed.
    /// </summary>
    private static void UpdateFilters<T>(IProvider provider)
        where T : Entity,IDatabaseStoredSettings,new()
    {
        var settings = provider
            .Query<T>(Filter<T>.Where(x => x.Section).IsEqualTo("CoreFilterDefinitions"), 
            Columns.None<T>().Add(x => x.ID).Add(x => x.Key).Add(x => x.Contents)).ToArray<T>();

        var changedediting = new List<T>();

        foreach (var setting in settings)
        {
            if (string.IsNullOrWhiteSpace(setting.Key))
            {
                continue;
            }
            var split = setting.Key.Split('.');
            var entityName = split[^1];
            var entity = CoreUtils.Entities.Where(x => x.Name == entityName && x.IsSubclassOf(typeof(Entity))).FirstOrDefault();

            var filterDefinitions = Serialization.Deserialize<CoreFilterDefinitions>(setting.Contents, false);
            if (filterDefinitions == null)
            {
                continue;
            }

            bool changed = false;
            foreach (var value in filterDefinitions)
            {
                // An unknown entity gives no filter type, so the definition is skipped through the
                // null check without an error.
                var filterType = entity != null ? typeof(Filter<>).MakeGenericType(entity) : null;

                IFilter? filter = null;
                try
                {
                    filter = (filterType != null ? Serialization.Deserialize(filterType, value.Filter, true) as IFilter : null);

                    if (filter == null)
                    {
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    // If typed deserialisation throws, the raw text is read as a dictionary. Its
                    // "Expression" string is parsed, and the type of the object the member is read
                    // from gives the filter type for a second attempt. Failures here are
                    // swallowed, and the original exception is logged below when no filter
                    // results.
                    if (Serialization.Deserialize<Dictionary<string,object>>(value.Filter, false) is { } source)
                    {
                        if (source.TryGetValue("Expression", out var expressionObj))
                        {
                            if (expressionObj is string expression)
                            {
                                try
                                {
                                    var body = CoreUtils.StringToExpression(expression);
                                    if (body is MemberExpression mexpr)
                                    {
                                        filterType = mexpr.Expression?.Type;
                                        if (filterType != null)
                                        {
                                            filterType = typeof(Filter<>).MakeGenericType(filterType);
                                            filter = Serialization.Deserialize(filterType, value.Filter, true) as IFilter;

                                        }
                                    }
                                }
                                catch (Exception) { }
                            }
                        }
                    }

                    if (filter == null)
                    {
                        Logger.Send(LogType.Error, "",
                        $"Error in deserialising filter '{value.Name}' of {setting.Key}: {CoreUtils.FormatException(ex)}");
                        continue;
                    }

                }

                // Map lookup uses the filter's own Filter<> type argument, which may differ from
                // the key's entity when the fallback path chose the type.
                var expectedFilterType = filter.GetType().GetSuperclassDefinition(typeof(Filter<>)).GenericTypeArguments[0];
                var maps = _filterMaps.GetValueOrDefault(expectedFilterType);

                if (CheckFilter(filter, maps))
                {
                    value.Filter = Serialization.Serialize(filter, false);
                    changed = true;
                }
            }

            if (changed)
            {
                setting.Contents = Serialization.Serialize(filterDefinitions, false);
                changedediting.Add(setting);
            }
        }
        provider.Save(changedediting);
    }

    /// <summary>
    /// Rebuilds the map table, grouped by source type and then by source property name; two maps
    /// with the same source property on one type would make ToDictionary throw.
    /// </summary>
    private static void UpdateFilters(IProvider provider)
    {
        _filterMaps = GetFilterMaps()
            .GroupBy(x => x.TFrom)
            .ToDictionary(x => x.Key, x => x.ToDictionary(a => a.From.Name));


        UpdateFilters<GlobalSettings>(provider);
        UpdateFilters<UserSettings>(provider);
    }

    /// <summary>
    /// Checks the column name for properties that no longer exist, and attempts to convert them
    /// </summary>
    /// <param name="entity">Entity type of the grid</param>
    /// <param name="originalColumnName">Column name to conver</param>
    /// <returns></returns>
    private static string? ConvertColumnName(Type entity, string originalColumnName)
    {
        var writtenColumnName = originalColumnName;
        int lastFoundIndex = 0;
        bool changed = false;

        while (lastFoundIndex < writtenColumnName.Length)
        {
            var foundIndex = writtenColumnName.IndexOf("Link.", lastFoundIndex);
            if (foundIndex == -1)
            {
                break;
            }

            var previousLinkName = writtenColumnName[0..foundIndex];
            if (DatabaseSchema.Property(entity, previousLinkName) is {} property)
            {
                writtenColumnName = $"{property.Name}.{writtenColumnName[(foundIndex + 5)..]}";
                changed = true;
            }
            else
            {
                lastFoundIndex = foundIndex + 5;
            }
        }



        return changed ? writtenColumnName : null;
    }

    /// <summary>
    /// Rewrites the column names in "DynamicGridColumns" settings of type T, taking the entity from
    /// the key's last dot-separated part; keys naming no entity are skipped, and a setting is saved
    /// only if a column changed.
    /// </summary>
    private static void UpdateColumns<T>(IProvider provider)
        where T : Entity, IDatabaseStoredSettings,new()
    {
        var columns = provider
            .Query(Filter<T>.Where(x=>x.Section).IsEqualTo("DynamicGridColumns"), 
                Columns.None<T>().Add(x=>x.ID).Add(x=>x.Key).Add(x=>x.Contents)).ToArray<T>();

        var changedediting = new List<T>();

        foreach (var column in columns)
        {
            if (string.IsNullOrWhiteSpace(column.Key))
            {
                continue;
            }

            var split = column.Key.Split('.');
            var entityName = split[^1];
            var entity = CoreUtils.Entities.Where(x => x.Name == entityName && x.IsSubclassOf(typeof(Entity))).FirstOrDefault();

            if (entity == null)
            {
                continue;
            }

            var dynamicGridColumns = Serialization.Deserialize<DynamicGridColumns>(column.Contents, false);

            if (dynamicGridColumns == null)
            {
                continue;
            }

            bool changed = false;
            foreach (var dynamicGridColumn in dynamicGridColumns)
            {
                if (ConvertColumnName(entity, dynamicGridColumn.ColumnName) is {} columnName)
                {
                    dynamicGridColumn.ColumnName = columnName;
                    changed = true;
                }
            }

            if (changed)
            {
                column.Contents = Serialization.Serialize(dynamicGridColumns, false);
                changedediting.Add(column);
            }
        }

        provider.Save(changedediting);
    }

    private static void UpdateColumns(IProvider provider)
    {
        UpdateColumns<GlobalSettings>(provider);
        UpdateColumns<UserSettings>(provider);
    }

    /// <summary>
    /// Changes every token of type T carrying oldDescriptor to newDescriptor; only ID and
    /// Descriptor are loaded and saved.
    /// </summary>
    private static void UpdateSecurityToken<T>(IProvider provider, string oldDescriptor, string newDescriptor)
        where T : Entity, ISecurityToken, new()
    {
        var allTokens = provider.Query<T>(Filter<T>.Where(x => x.Descriptor).IsEqualTo(oldDescriptor), Columns.None<T>().Add(x => x.ID).Add(x => x.Descriptor)).ToArray<T>();
        foreach (var token in allTokens)
        {
            token.Descriptor = newDescriptor;
        }
        provider.Save(allTokens);
    }

    /// <summary>
    /// The rename is applied to global, user and plain security tokens alike.
    /// </summary>
    private static void UpdateSecurityToken(IProvider provider, string oldDescriptor, string newDescriptor)
    {
        UpdateSecurityToken<GlobalSecurityToken>(provider, oldDescriptor, newDescriptor);
        UpdateSecurityToken<UserSecurityToken>(provider, oldDescriptor, newDescriptor);
        UpdateSecurityToken<SecurityToken>(provider, oldDescriptor, newDescriptor);
    }

    /// <summary>
    /// token is a one-parameter generic descriptor type closed over TTo and TFrom. If TTo's
    /// descriptor is replaced by an override, nothing is renamed. Otherwise tokens holding TFrom's
    /// code, after its override, are moved to TTo's code. Types that do not produce an
    /// IAutoSecurityDescriptor are ignored.
    /// </summary>
    private static void UpdateAutoSecurityToken<TFrom,TTo>(IProvider provider, Type token)
    {
        if ((Activator.CreateInstance(token.MakeGenericType(typeof(TTo))) as IAutoSecurityDescriptor) is not { } toDesc)
        {
            return;
        }

        if (Security.SecurityDescriptorOverride(toDesc) != toDesc)
        {
            return;
        }

        if (Activator.CreateInstance(token.MakeGenericType(typeof(TFrom))) as IAutoSecurityDescriptor is not { } fromdesc)
        {
            return;
        }

        UpdateSecurityToken(provider, Security.SecurityDescriptorOverride(fromdesc).Code, toDesc.Code);
    }

    private static void UpdateAutoSecurityTokens<TFrom, TTo>(IProvider provider)
    {
        // Candidates are entity types that implement IAutoSecurityDescriptor and are generic with
        // exactly one type argument.
        var genericSecurityTokens = CoreUtils.Entities
            .Where(x => x.HasInterface(typeof(IAutoSecurityDescriptor)) && x.IsGenericType && x.GetGenericArguments().Length == 1);

        foreach (var token in genericSecurityTokens)
        {
            UpdateAutoSecurityToken<TFrom, TTo>(provider, token);
        }
    }

    /// <summary>
    /// Fixed descriptor renames for the Requisition to PickingList change.
    /// </summary>
    private static void UpdateSecurityTokens(IProvider provider)
    {
        UpdateSecurityToken(provider, "CanViewRequisitionsDock", "CanViewPickingListDock");
        UpdateSecurityToken(provider, "CanSkipRequisitionPhotos", "CanSkipPickingListPhotos");
        UpdateSecurityToken(provider, "CanUpdateRequisitionStockMovements", "CanUpdatePickingListStockMovements");
        UpdateSecurityToken(provider, "CanArchiveRequisitions", "CanArchivePickingLists");
    }

    /// <summary>
    /// Moves every setting of type T from section fromSection to toSection, loading only ID and
    /// Section.
    /// </summary>
    private static void ConvertSettings<T>(IProvider provider, string fromSection, string toSection)
        where T : Entity, IDatabaseStoredSettings, new()
    {
        var dgsettings = provider
            .Query(
                Filter<T>.Where(x => x.Section).IsEqualTo(fromSection),
                Columns.None<T>().Add(x => x.ID).Add(x => x.Section))
            .ToArray<T>();

        foreach (var setting in dgsettings)
        {
            setting.Section = toSection;
        }

        provider.Save(dgsettings);
    }

    /// <summary>
    /// Renames the key of settings whose section is the name of T and whose key equals fromKey,
    /// e.g. section "DynamicGridColumns" with key "Requisition".
    /// </summary>
    private static void ConvertSettingsKey<TSettings,T>(IProvider provider, string fromKey, string toKey)
        where TSettings : Entity, IDatabaseStoredSettings, new()
    {
        var dgsettings = provider
            .Query(
                Filter<TSettings>.Where(x => x.Section).IsEqualTo(typeof(T).Name)
                    .And(x=>x.Key).IsEqualTo(fromKey),
                Columns.None<TSettings>().Add(x => x.ID).Add(x => x.Key))
            .ToArray<TSettings>();

        foreach (var setting in dgsettings)
        {
            setting.Key = toKey;
        }

        provider.Save(dgsettings);
    }

    private static void ConvertSettingsKey<T>(IProvider provider, string fromKey, string toKey)
    {
        ConvertSettingsKey<GlobalSettings, T>(provider, fromKey, toKey);
        ConvertSettingsKey<UserSettings, T>(provider, fromKey, toKey);
    }

    /// <summary>
    /// Moves grid column settings for a tag and its ":DirectEdit" variant, in both global and user
    /// settings.
    /// </summary>
    private static void ConvertColumnsTag(IProvider provider, string fromTag, string toTag)
    {
        ConvertSettingsKey<DynamicGridColumns>(provider, fromTag, toTag);
        ConvertSettingsKey<DynamicGridColumns>(provider, $"{fromTag}:DirectEdit", $"{toTag}:DirectEdit");
    }

    /// <summary>
    /// Steps run in this order on one provider. Link conversion and the table copies come before
    /// the filter and column rewrites, and the QA conversion comes last. Any exception stops the
    /// update; otherwise it reports success.
    /// </summary>
    public override bool Update()
    {
        var provider = DbFactory.NewProvider(Logger.Main);

        UpdateTimeSheets(provider);

        ConvertLinks(provider);
        
        UpdateFilters(provider);

        UpdateColumns(provider);

        UpdateSecurityTokens(provider);

        // Only user settings have their section renamed here.
        ConvertSettings<UserSettings>(provider, "RequisitionSettings", "PickingListSettings");

        ConvertColumnsTag(provider, "PickingList.DeliveryRequi", "PickingList.DeliveryPickingList");
        ConvertColumnsTag(provider, "RequisitionItem.RequisitionItem_Logistics", "PickingListItem.PickingListItem_Logistics");


        ConvertQAQuestions(provider);

        return true;
    }
}
