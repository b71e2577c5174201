/*
 * Lookup editor that fills its choices by querying the server for records of the lookup type.
 * Values asks LookupFactory for the filter, columns and sort, adds the extra columns, runs the
 * query and appends a Display column formatted for each row. ParentType must be set before Values
 * runs, because it is used without a check. The clone copies the extra columns, width, parent type
 * and empty-choice flag into a fresh instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Clients;

namespace ObmeLor.Core
{
    public abstract class DataLookupEditor : BaseEditor, ILookupEditor, IButtonEditor
    {
        public bool AllowEmpty { get; set; } = true;

        protected DataLookupEditor(Type type, params string[] othercolumns)
        {
            Type = type;
            Visible = Visible.Hidden;
            LookupWidth = int.MaxValue;
            OtherColumns = new Dictionary<string, string>();
            foreach (string str in othercolumns)
            {
                // Each entry is either "key=value" or a bare name, so "Code=JobCode" maps Code to
                // JobCode and "Code" maps Code to itself. An entry containing more than one '=' is
                // dropped.
                string[] spl = str.Split('=');
                if (spl.Length == 2)
                    OtherColumns[spl.First()] = spl.Last();
                else if (spl.Length == 1)
                    OtherColumns[spl.First()] = spl.First();
            }
        }

        public Dictionary<string, string> OtherColumns { get; }

        /// <summary>
        /// Parent type this editor is displayed in - used to generate the Lookup Filter
        /// </summary>
        public Type? ParentType { get; set; }

        public Type Type { get; }
        public int LookupWidth { get; set; }

        public EditorButton[]? Buttons { get; set; }

        public virtual CoreTable Values(string columnname, BaseObject[] items)
        {
            var isql = ClientFactory.CreateClient(Type);

            // With no items, an empty array of the parent type is passed in place of null.
            var filter = LookupFactory.DefineLookupFilter(ParentType!, Type, columnname, items ?? Array.CreateInstance(ParentType!, 0) as BaseObject[]);
            var columns = LookupFactory.DefineLookupColumns(ParentType!, Type, columnname);

            foreach (var key in OtherColumns.Keys)
            {
                // Only the keys are queried; the mapped names are not used here.
                columns.Add(key);
            }

            var sort = LookupFactory.DefineSort(Type);

            var table = isql.Query(filter, columns, sort, null);

            // Display is added after the query, so it holds formatted text and never comes from
            // the server.
            table.Columns.Add(new CoreColumn { ColumnName = "Display", DataType = typeof(string) });

            foreach (CoreRow row in table.Rows)
            {
                row["Display"] = LookupFactory.FormatLookup(ParentType!, Type, row, columnname);
            }

            return table;
        }

        public void Clear() { }

        protected BaseEditor CloneDataLookupEditor()
        {
            // The new instance is built from the lookup type alone. If the result is not a
            // DataLookupEditor, this editor itself is returned rather than a copy.
            if (Activator.CreateInstance(GetType(), Type) is DataLookupEditor editor)
            {

                foreach (string key in OtherColumns.Keys)
                {
                    editor.OtherColumns[key] = OtherColumns[key];
                }

                editor.LookupWidth = LookupWidth;
                editor.ParentType = ParentType;
                editor.AllowEmpty = AllowEmpty;
                return editor;
            }
            return this;
        }
    }
}
