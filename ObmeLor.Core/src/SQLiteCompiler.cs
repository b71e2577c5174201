/*
 * Emits a SQLite SELECT over the root table, adding a LEFT OUTER JOIN for each active joined
 * table. Tables are aliased as T plus their table number, and every line starts with the given
 * prefix.
 */
using System.Linq;
using System.Text;

namespace ObmeLor.Core
{
    public class SQLiteCompiler<T> : SQLCompiler<T> where T : Entity
    {
        private void DoCompileJoins(SQLTableDefinition table, string prefix, SQLTableDefinition[] activetables,
            StringBuilder builder)
        {
            // Each active join links the parent's [LinkName.ID] column to the joined table's ID;
            // joining table 3 under table 0 through link Customer gives ON T0.[Customer.ID] =
            // T3.[ID]. Recursion continues only below joins that are active.
            foreach (var join in table.Joins.Where(x => activetables.Contains(x)))
            {
                builder.AppendLine($"{prefix}LEFT OUTER JOIN");
                builder.AppendLine($"{prefix}\t{join.TableName} T{join.TableNumber} ON T{table.TableNumber}.[{join.LinkName}.ID] = T{join.TableNumber}.[ID]");
                DoCompileJoins(join, prefix, activetables, builder);
            }
        }


        protected override string DoCompile(string prefix, SQLTableDefinition table, SQLTableDefinition[] activetables, SQLFieldDefinition[] visiblecolumns)
        {
            var builder = new StringBuilder();

            builder.Append($"{prefix}SELECT\n{prefix}\t");
            // Root columns keep their column name as alias, while joined columns use their full
            // name, so same-named columns from different tables don't clash.
            var columns = visiblecolumns.Select(x => $"T{x.Parent.TableNumber}.[{x.ColumnName}] as [{(x.Parent == table ? x.ColumnName : x.FullName)}]").ToList();
            // The root ID is put first when not already selected, so every row carries its key.
            if (!visiblecolumns.Any(x => x.Parent == table && string.Equals(x.ColumnName, nameof(ObmeLor.Core.Entity.ID))))
            {
                columns.Insert(0, $"T{table.TableNumber}.[{nameof(ObmeLor.Core.Entity.ID)}] as [{nameof(ObmeLor.Core.Entity.ID)}]");
            }
            builder.AppendLine(string.Join(",\n" + prefix + "\t", columns));

            builder.AppendLine($"{prefix}FROM");
            builder.AppendLine($"{prefix}\t{table.TableName} T{table.TableNumber}");

            DoCompileJoins(table, prefix, activetables, builder);

            return builder.ToString();
        }
    }
}
