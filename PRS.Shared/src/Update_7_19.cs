/*
 * Gives numbers to existing form records whose Number is blank. It finds each concrete,
 * non-generic Entity subclass that implements IEntityForm in the assembly holding Setout. For each
 * type it reads the ID and Number of its rows, continues counting from the largest existing
 * suffix, and saves the renumbered records.
 */
using System;
using System.Linq;
using System.Reflection;
using ObmeLor.Core;
using ObmeLor.Database;
using System.Text.RegularExpressions;

namespace PRS.Shared;

public class Update_7_19 : DatabaseUpdateScript
{
    public override VersionNumber Version => new(7, 19);
    public override bool Update()
    {
        var types = new Assembly[] { typeof(Selnoto.Classes.Setout).Assembly }.TypeList(
            myType => myType != null && myType.IsClass && !myType.IsAbstract && !myType.IsGenericType && myType.IsSubclassOf(typeof(Entity)) && myType.GetInterfaces().Contains(typeof(IEntityForm)));
        
        foreach (var formType in types)
        {
            var columns = Columns.None(formType).Add(nameof(Entity.ID)).Add("Number");
            var table = DbFactory.NewProvider(Logger.Main).Query(formType, null, columns, null, null, false, false);

            // Only rows whose Number is null, empty or white space become entities and get
            // renumbered; the other rows only feed the maximum.
            var entities = table.Rows.Where(r => string.IsNullOrWhiteSpace(r.Get<string>("Number")))
                .Select(r => r.ToObject(formType)).OfType<Entity>().ToArray();

            if (entities.Any())
            {
                // The largest digit run after a hyphen becomes the counter start; it defaults to 0
                // when nothing parses. Comparison is by numeric value, so "10" ranks above "9".
                int.TryParse(
                    table.Rows.Select(
                            r => Regex.Match(r.Get<string>("Number") ?? "", @"(?<=-)\d+")?.Value ?? "0")
                        .MaxBy(x => int.TryParse(x, out var n) ? n : 0) ?? "0", out var max);

                string? prefix = null;
                string? format = null;
                
                foreach (var entity in entities)
                {
                    // Prefix and format come from the first entity and are reused for the rest; if
                    // that entity is not IStringAutoIncrement, the whole type falls back to "" and
                    // "{0:D8}".
                    prefix ??= (entity as IStringAutoIncrement)?.AutoIncrementPrefix() ?? "";
                    format ??= (entity as IStringAutoIncrement)?.AutoIncrementFormat() ?? "{0:D8}";
                    // Example: with a maximum of 10 and the default format, two blank records get
                    // "00000011" and "00000012" after the prefix.
                    max++;
                    entity.SetPropertyValue("Number", prefix + string.Format(format, max));
                }
                
                DbFactory.NewProvider(Logger.Main).Save(formType, entities);
            }
        }
        
        return true;
    }
}
