/*
 * Static lookups of web templates and stylesheets through the client query API. Each query fetches
 * only the ID and the content columns, plus Code for styles, so returned objects have just those
 * fields filled. The template lookups demand a single match: no rows gives null, and more than one
 * row is logged as ambiguous and also gives null. The stylesheet lookups match by code and do not
 * check for duplicates.
 */
using System.Collections.Generic;
using System.Linq;

using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Core;

namespace PRSServer;

public class WebDatabaseInterface
{
    public static WebTemplate? GetWebTemplateByDataModelAndSlug(string dataModel, string slug)
    {
        var templates = new Client<WebTemplate>().Query(
            Filter<WebTemplate>.Where(x => x.Slug).IsEqualTo(slug)
                .And(x => x.DataModel).IsEqualTo(dataModel),
            Columns.None<WebTemplate>().Add(x => x.ID)
                .Add(x => x.Template)
        );
        if (templates.Rows.Count > 1)
        {
            Logger.Send(LogType.Error, ClientFactory.UserID,
                $"Ambiguous request; multiple template pages with the given data model '{dataModel}' and slug '{slug}'");
            return null;
        }

        if (templates.Rows.Count == 0)
            return null;

        return templates.Rows[0].ToObject<WebTemplate>();
    }

    /// <summary>
    /// Matches only templates whose DataModel is the empty string, so a template bound to a data
    /// model is never returned here even when its slug matches.
    /// </summary>
    public static WebTemplate? GetWebTemplateBySlug(string slug)
    {
        var templates = new Client<WebTemplate>().Query(
            Filter<WebTemplate>.Where(x => x.Slug).IsEqualTo(slug).And(x => x.DataModel).IsEqualTo(""),
            Columns.None<WebTemplate>().Add(x => x.ID)
                .Add(x => x.Template)
        );
        if (templates.Rows.Count > 1)
        {
            Logger.Send(LogType.Error, ClientFactory.UserID,
                $"Ambiguous request; multiple template pages with the slug '{slug}'");
            return null;
        }

        if (templates.Rows.Count == 0)
            return null;

        return templates.Rows[0].ToObject<WebTemplate>();
    }

    public static Dictionary<string, WebStyle> GetStylesheets(params string[] stylesheetCodes)
    {
        var styles = new Client<WebStyle>().Query(
            Filter<WebStyle>.Where(x => x.Code).InList(stylesheetCodes.ToArray()),
            Columns.None<WebStyle>().Add(x => x.ID)
                .Add(x => x.Code)
                .Add(x => x.Style)
        );
        // Keyed by Code. If two rows share a code, the later row overwrites the earlier one. A
        // requested code with no row is simply absent from the result.
        var webStyles = new Dictionary<string, WebStyle>();
        foreach (var row in styles.Rows)
        {
            var item = row.ToObject<WebStyle>();
            webStyles[item.Code] = item;
        }

        return webStyles;
    }

    public static WebStyle? GetStylesheet(string stylesheetCode)
    {
        var styles = new Client<WebStyle>().Query(
            Filter<WebStyle>.Where(x => x.Code).IsEqualTo(stylesheetCode),
            Columns.None<WebStyle>().Add(x => x.ID)
                .Add(x => x.Code)
                .Add(x => x.Style)
        );

        // Takes the first row, or returns null when there are no rows. If several styles share the
        // code, the extras are ignored without logging, unlike the template lookups.
        return styles.Rows.ElementAtOrDefault(0)?.ToObject<WebStyle>();
    }
}
