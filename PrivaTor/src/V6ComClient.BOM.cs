/*
 * Builds bill-of-materials data for a quote by loading the quote as a COM object, picking the
 * requested items from it and deriving profiles, components, glass and finish styles from those
 * items. Gaskets and labour are fetched separately by query, filtered either by item numbers or by
 * project number and variation. The quote object is held only for the length of one GetBOM call
 * and released in a finally block. Styles must be built after profiles and components, because
 * they are collected from those lists' finishes.
 */
using System.Text;
using PRSClasses;
using ObmeLor.Configuration;
using ObmeLor.Core;
using PrivaTor.Integrations.V6;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PrivaTor
{
	
	public partial class V6ComClient : IV6Client, IDisposable
	{
		/// <summary>
		/// Maps one query row to a variation through the Str, Dbl and Int field readers.
		/// </summary>
		private static V6Variation FieldsToVariation(dynamic q)
		{
			return new V6Variation
			{
				ID = Str(q, "ID"),
				Description = Str(q, "Description"),
				SellPrice = Dbl(q, "SellPrice"),
				QuoteID = Int(q, "QuoteID")
			};
		}

		public List<V6Elevation> GetElevations(V6Project project, string variationid)
		{
			List<V6Elevation> result = new();

			var items = GetQuoteItems(project.ID);
			foreach (var item in items)
			{
				// The customer reference wins as the label; if it is null, empty or
				// whitespace-only, the item's own description is used instead.
				var elevation = new V6Elevation()
				{
					ID = item.ID,
					Description = string.IsNullOrWhiteSpace(item.CustRef) ? item.Description : item.CustRef,
					Quantity = item.Quantity
				};
				result.Add(elevation);
			}
			return result;
		}

		public V6Drawings GetDrawingSet(V6Project project, int itemnumber)
		{
			var drawings =
				QueryFirst(Integrations.V6.V6QueryHelper.CheckItemQuery(V6Drawings.SQL, V6Drawings.SQL, [itemnumber]),
					(dynamic q) =>
					{
						var result = new V6Drawings();
						// A missing field or a value that is not a byte array gives null here,
						// which becomes an empty array below so callers never get null data.
						byte[]? data = q.Fields["BinaryData"] as byte[];
						result.BinaryData = data ?? [];
						return result;
					});
			return drawings;
		}

		public V6BOM GetBOM(V6Project project, int[] quoteItems)
		{
			ComObject<V6.Quote>? quote = null;

			try
			{
				quote = LoadQuote(project.ID);

				var items = GetQuoteItemList(quote, quoteItems);

				// The false flag is the only difference in item-level work from the
				// variation-based overload, which passes true.
				var profiles = GetProfiles(items, false);
				var components = GetComponents(items);
				var glass = GetGlass(items);
				// Runs after profiles and components because it reads their Finish values.
				var styles = GetStyles(profiles, components);

				// Gaskets and labour come from queries, not the loaded quote, so they are filtered
				// here by the same item numbers.
				var gaskets = GetGaskets(project, (q, f) => Integrations.V6.V6QueryHelper.CheckItemQuery(q, f, quoteItems));
				var labour = GetLabour(project, (q, f) => Integrations.V6.V6QueryHelper.CheckItemQuery(q, f, quoteItems));

				return new V6BOM
					{ Styles = styles, Profiles = profiles, Gaskets = gaskets, Components = components, Glass = glass, Labour = labour };

			}
			finally
			{
				// Runs on success and on any exception, so the COM quote is released on every path
				// once this try is entered.
				SafeRelease(quote);
			}
			
		}

		public V6BOM GetBOM(V6Project project, string variation, int[] elevations)
		{
			
			ComObject<V6.Quote>? quote = null;

			try
			{
				quote = LoadQuote(project.ID);

				var items = GetQuoteItemList(quote, elevations);

				var profiles = GetProfiles(items, true);
				var components = GetComponents(items);
				var glass = GetGlass(items);
				var styles = GetStyles(profiles, components);

				// Here the query filter is the project number plus variation rather than the item
				// IDs used for the quote items.
				var gaskets = GetGaskets(project, (q, f) => Integrations.V6.V6QueryHelper.CheckQuoteQuery(q, f, project.Number, variation));
				var labour = GetLabour(project, (q, f) => Integrations.V6.V6QueryHelper.CheckQuoteQuery(q, f, project.Number, variation));

				return new V6BOM
					{ Styles = styles, Profiles = profiles, Gaskets = gaskets, Components = components, Glass = glass, Labour = labour };

			}
			
			finally
			{
				SafeRelease(quote);
			}

		}

		/// <summary>
		/// Adds one group per non-empty list, always in the order profiles, components, gaskets,
		/// glass, labour, styles; empty input lists give an empty result, and styles are labelled
		/// "Finishes".
		/// </summary>
		private static List<V6Group> GetGroupsFromBOM(List<V6Profile> profiles, List<V6Component> components,
			List<V6Gasket> gaskets, List<V6Glass> glass, List<V6Labour> labour, List<V6Style> styles)
		{
			var list = new List<V6Group>();
			if (profiles.Any())
			{
				list.Add(new V6Group { Code = "PROFILES", Description = "Profiles" });
			}

			if (components.Any())
			{
				list.Add(new V6Group { Code = "COMPONENTS", Description = "Components" });
			}

			if (gaskets.Any())
			{
				list.Add(new V6Group { Code = "GASKETS", Description = "Gaskets" });
			}

			if (glass.Any())
			{
				list.Add(new V6Group { Code = "GLASS", Description = "Glass" });
			}

			if (labour.Any())
			{
				list.Add(new V6Group { Code = "LABOUR", Description = "Labour" });
			}

			if (styles.Any())
			{
				list.Add(new V6Group { Code = "STYLES", Description = "Finishes" });
			}

			return list;
		}
        /// <summary>
        /// Loads the latest revision for the ID; the caller owns the returned object and must
        /// release it.
        /// </summary>
        private static ComObject<V6.Quote> LoadQuote(int quoteId)
        {
            ComObject<V6.Quote> price = V6ComObjectFactory.MakeQuote();
            price.Instance.LoadFromIDLatest(quoteId);
            return price;
        }

        private static void DumpBomJson(ComObject<V6.Quote> quote, int quoteId, int quoteItemId)
        {
            try
            {
                dynamic jo = Activator.CreateInstance(Type.GetTypeFromProgID("V6.JSONObject"));
                // Passes the item ID as a JSON string, e.g. 42 gives {"quoteItemId":"42"}.
                string optionsJson = $"{{\"quoteItemId\":\"{quoteItemId}\"}}";
                jo.Parse(optionsJson);

                var bomObject = quote.Instance.GetBomViewAsJson(jo);
                string json = (string)bomObject.ToJSON(true);

                // For quote 12 and item 3 the file is V6_BOM_12_3.json in the temp folder; a later
                // dump for the same pair overwrites it.
                string path = Path.Combine(Path.GetTempPath(), $"V6_BOM_{quoteId}_{quoteItemId}.json");
                File.WriteAllText(path, json, Encoding.UTF8);
                Logger.Send(LogType.Information, "", $"V6ComClient.DumpBomJson: wrote {json.Length} chars to {path}");
            }
            catch (Exception ex)
            {
                // Failures are logged and shown in a message box but not rethrown, so the caller
                // carries on.
                string msg = "V6ComClient.DumpBomJson: " + Describe(ex);
                Logger.Send(LogType.Error, "", msg);
                System.Windows.MessageBox.Show(msg, "DumpBomJson Error");
            }
        }

        private static List<object> GetQuoteItemList(ComObject<V6.Quote> quote, int[] filter)
        {
            var items = new List<object>();
            try
            {
                var list = quote.Instance.ItemList;
                int count = list.Count;
                for (int i = 0; i < count; i++)
                {
                    dynamic item = list[i];
                    // A null filter keeps every item; otherwise only items whose Id is in the
                    // filter are kept.
                    if (filter != null && !CoreUtils.Contains(filter, (int)item.Id)) continue;
                    items.Add(item);
                }
            }
            catch (Exception ex)
            {
                Logger.Send(LogType.Error, "", "V6ComClient.GetQuoteItemList failed: " + Describe(ex) + "\n" + ex.StackTrace);
                // On any failure the partial list is dropped, so callers get all matching items or
                // none.
                items.Clear();
            }
            return items;
        }

        private static List<V6Style> GetStyles(List<V6Profile> profiles, List<V6Component> components)
        {
            // Case-insensitive, so "White" then "WHITE" yields one style, spelled as first seen;
            // profile finishes are seen before component finishes.
            HashSet<string> added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<V6Style> list = new List<V6Style>();
            
            foreach(var profile in profiles)
            {
                if (string.IsNullOrWhiteSpace(profile.Finish)) continue;
                if(added.Add(profile.Finish))
                {
                    list.Add(new V6Style() { Code = profile.Finish, Description = profile.Finish });
                }
            }

            foreach(var component in components)
            {
                if (string.IsNullOrWhiteSpace(component.Finish)) continue;
                if(added.Add(component.Finish))
                {
                    list.Add(new V6Style() { Code = component.Finish, Description = component.Finish });
                }
            }
            
            return list;
        }
    }
}
