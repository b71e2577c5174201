/*
 * Exports a sequence of items or a CoreTable to a stream as one header line followed by one line
 * per row. The generic Export without columns builds a boxed property lambda for each public
 * property of T and forwards to the expression overload. DelimitedExporter implements every
 * overload by writing UTF-16 text, joining cells with its Delimiter and quoting any cell value
 * that needs it. CSVExporter and TabExporter only choose the delimiter character.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace ObmeLor.Core
{
    public abstract class AbstractExporter
    {
        public abstract void Export<T>(Stream stream, IEnumerable<T> items,
            Dictionary<string, Expression<Func<T, object>>> expressions);

        public abstract void Export(Stream stream, IEnumerable items, Dictionary<string, string> properties);

        public abstract void Export(Stream stream, IEnumerable items, IEnumerable<ExportColumn> columns);

        public abstract void Export(Stream stream, CoreTable table);

        /// <summary>
        /// Value-type members appear as Convert(x.Member) once boxed to object, so the
        /// UnaryExpression's operand is unwrapped. Any body that is neither form throws an
        /// InvalidCastException.
        /// </summary>
        protected static PropertyInfo GetProperty<T>(Expression<Func<T, object>> expression)
        {
            var body = expression.Body as MemberExpression;
            if (body == null) body = (MemberExpression)((UnaryExpression)expression.Body).Operand;
            return (PropertyInfo)body.Member;
        }

        public void Export<T>(Stream stream, IEnumerable<T> items)
        {
            var expressions = new Dictionary<string, Expression<Func<T, object>>>();
            // Columns follow the order in which reflection returns the properties, and each header
            // is the property name.
            foreach (PropertyInfo info in typeof(T).GetTypeInfo().GetProperties())
            {
                var parameter = Expression.Parameter(typeof(T));
                // The Convert node boxes value types so every property fits Func<T, object>.
                var expression = Expression.Lambda<Func<T, object>>(
                    Expression.Convert(Expression.Property(parameter, info), typeof(object)),
                    parameter
                );
                expressions[info.Name] = expression;
            }

            Export(stream, items, expressions);
        }
    }

    public abstract class DelimitedExporter : AbstractExporter
    {
        /// <summary>
        /// Left at '\0' unless a subclass constructor sets it.
        /// </summary>
        protected char Delimiter;

        /// <summary>
        /// A cell is wrapped in quotes only if it holds the delimiter, a quote or a line break;
        /// inner quotes are doubled. With ',' the text say "hi", now becomes "say ""hi"", now".
        /// </summary>
        private string Quote(string value)
        {
            if (value.IndexOf(Delimiter) < 0 && value.IndexOf('"') < 0 && value.IndexOf('\n') < 0 && value.IndexOf('\r') < 0)
                return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        public override void Export<T>(Stream stream, IEnumerable<T> items,
            Dictionary<string, Expression<Func<T, object>>> expressions)
        {
            // Encoding.Unicode writes UTF-16 little-endian with a byte-order mark, and disposing
            // the writer also closes the caller's stream.
            using (var sw = new StreamWriter(stream, Encoding.Unicode))
            {
                var values = new List<string>();
                foreach (var name in expressions.Keys)
                    values.Add(name);
                // Header names are written as they are, without passing through Quote.
                sw.WriteLine(string.Join(Convert.ToString(Delimiter), values));

                foreach (var item in items)
                {
                    values.Clear();
                    foreach (var name in expressions.Keys)
                    {
                        var expression = expressions[name];
                        // A null expression still keeps its column, giving an empty cell so rows
                        // stay aligned with the header.
                        if (expression != null)
                        {
                            // The lambda is compiled again for each item and column before being
                            // invoked. A null result gives an empty cell.
                            var result = expression.Compile().Invoke(item);
                            values.Add(result != null ? Quote(result.ToString()) : "");
                        }
                        else
                        {
                            values.Add("");
                        }
                    }

                    sw.WriteLine(string.Join(Convert.ToString(Delimiter), values));
                }
            }
        }

        public override void Export(Stream stream, IEnumerable items, Dictionary<string, string> properties)
        {
            using (var sw = new StreamWriter(stream, Encoding.Unicode))
            {
                var values = new List<string>();
                foreach (var name in properties.Keys)
                    values.Add(name);
                sw.WriteLine(string.Join(Convert.ToString(Delimiter), values));

                foreach (var item in items)
                {
                    values.Clear();
                    foreach (var name in properties.Keys)
                    {
                        var property = properties[name];
                        // An empty or null property path yields an empty cell rather than a
                        // lookup.
                        if (!string.IsNullOrEmpty(property))
                        {
                            // Property paths are resolved by CoreUtils.GetPropertyValue against
                            // each item.
                            var result = CoreUtils.GetPropertyValue(item, property);
                            values.Add(result != null ? Quote(result.ToString()) : "");
                        }
                        else
                        {
                            values.Add("");
                        }
                    }

                    sw.WriteLine(string.Join(Convert.ToString(Delimiter), values));
                }
            }
        }

        public override void Export(Stream stream, IEnumerable items, IEnumerable<ExportColumn> columns)
        {
            using (var sw = new StreamWriter(stream, Encoding.Unicode))
            {
                var values = new List<string>();
                foreach (var column in columns)
                    values.Add(column.Name);
                sw.WriteLine(string.Join(Convert.ToString(Delimiter), values));

                // A null item sequence still writes the header line and then stops.
                if (items != null)
                {
                    foreach (var item in items)
                    {
                        values.Clear();
                        foreach (var column in columns)
                        {
                            var property = column.Property;
                            if (!string.IsNullOrEmpty(property))
                            {
                                var result = CoreUtils.GetPropertyValue(item, property);
                                // Format "0.00" builds "{0:0.00}", so 3.14159 becomes "3.14". A
                                // blank or whitespace format gives "{0}", which falls back to
                                // ToString.
                                var format = "{0" + (string.IsNullOrWhiteSpace(column.Format) ? "" : ":"+column.Format) + "}";
                                // Formatting happens before quoting, so a format that adds the
                                // delimiter still results in a quoted cell.
                                values.Add(result != null ? Quote(string.Format(format, result)) : "");
                            }
                            else
                            {
                                values.Add("");
                            }
                        }
                        
                        sw.WriteLine(string.Join(Convert.ToString(Delimiter), values));
                    }
                }
            }
        }

        public override void Export(Stream stream, CoreTable table)
        {
            using (var sw = new StreamWriter(stream, Encoding.Unicode))
            {
                var values = new List<string>();
                foreach (var column in table.Columns)
                    values.Add(column.ColumnName);
                // Headers come from the table's column names, in the table's column order.
                sw.WriteLine(string.Join(Convert.ToString(Delimiter), values));

                foreach (var row in table.Rows)
                {
                    values.Clear();
                    foreach (var column in table.Columns)
                    {
                        // Values are looked up by column name. Null gives an empty cell, and
                        // anything else uses ToString with no column format applied.
                        var result = row[column.ColumnName];
                        values.Add(result != null ? Quote(result.ToString()) : "");
                    }

                    sw.WriteLine(string.Join(Convert.ToString(Delimiter), values));
                }
            }
        }
    }

    public class CSVExporter : DelimitedExporter
    {
        public CSVExporter()
        {
            // Comma delimiter, giving comma-separated values.
            Delimiter = ',';
        }
    }

    public class TabExporter : DelimitedExporter
    {
        public TabExporter()
        {
            // Tab delimiter, giving tab-separated values.
            Delimiter = '\t';
        }
    }
}
