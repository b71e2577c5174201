/*
 * Turns dynamic query rows into project records and lists a project's variations. The variation
 * list always starts with an entry for the main project, then appends rows queried by the
 * project's number; a query failure is logged and the list is still returned.
 */
using ObmeLor.Core;
using PRS.Shared;
using PrivaTor.Integrations.V6;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;

namespace PrivaTor
{
    public partial class V6ComClient : IV6Client, IDisposable
    {
        private static V6Project FieldsToProject(dynamic q)
        {
            return new V6Project
            {
                ID = Int(q, "ID"),
                Revision = Int(q, "Revision"),
                Number = Int(q, "Number"),
                ClientID = Str(q, "ClientID"),
                ClientName = Str(q, "ClientName"),
                Title = Str(q, "Title"),
                Street = Str(q, "Street"),
                City = Str(q, "City"),
                State = Str(q, "State"),
                PostCode = Str(q, "PostCode"),
                SellPrice = Dbl(q, "SellPrice")
            };
        }

        public List<V6Variation> GetVariations(V6Project project)
        {
            // The empty-ID entry stands for the project itself, taking its SellPrice and using its
            // ID as QuoteID, so callers always get at least one item.
            var result = new List<V6Variation>
            {
                new V6Variation { ID = "", Description="Main Project", SellPrice = project.SellPrice, QuoteID = project.ID}
            };

            // Variations are looked up by the project's Number, not its ID.
            var query = V6QueryHelper.CheckVariationQuery(V6Variation.SQL, V6Variation.SQL, project.Number);

            try
            {
                result.AddRange(Query<V6Variation>(query, FieldsToVariation));
            }
            catch (Exception ex)
            {
                // The exception is swallowed after logging the message and query text, so the
                // caller still receives the main-project entry.
                Logger.Send(LogType.Error, "", "V6ComClient.GetVariations: " + ex.Message + "\n" + query);
            }

            return result;
        }
    }
}
