/*
 * Builds labour and profile lists from the V6 data. Labour comes from one SQL query whose rows
 * FieldsToLabour maps into V6Labour objects. Profiles come from walking each quote item's BOM
 * record list.
 */
using System;
using System.Collections.Generic;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Integration;
using ObmeLor.Integration.Logikal;
using PrivaTor.Integrations.V6;

namespace PrivaTor
{
    public partial class V6ComClient : IV6Client, IDisposable
    {
        public List<V6Labour> GetLabour(V6Project project, Func<string, string, string> getSql)
        {
            // The configured labour SQL and V6Labour.SQL both go to getSql, and the returned
            // string is the query that runs.
            return Query<V6Labour>(getSql(Settings.LabourSQL, V6Labour.SQL), FieldsToLabour);
        }

        private static V6Labour FieldsToLabour(dynamic q)
        {
            return new V6Labour()
            {
                Code = Str(q, "Code"),
                Description = Str(q, "Description"),
                Quantity = Dbl(q, "Quantity"),
                Cost = Dbl(q, "Cost"),
            };
        }

        private List<V6Profile> GetProfiles( List<object> quoteItems, bool useExtrusions )
        {
            List<V6Profile> result = new List<V6Profile>();
            foreach( dynamic item in quoteItems )
            {
                try
                {
                    // useExtrusions picks which BOM list is read: the extrusion list when true,
                    // the piece list when false.
                    dynamic records = useExtrusions ? item.BOMViewExtrusionList : item.BOMViewPieceList;

                    for( int idx = 0; idx < (int)records.Count; idx++ )
                    {
                        dynamic r = records.item[ idx ];
                        // Null text fields become empty strings. Length is multiplied by the scale
                        // for Settings.ProfileMeasurement. Quantity is rounded up, so 2.3 becomes
                        // 3.
                        result.Add( new V6Profile()
                        {
                            Code = r.Code ?? "",
                            Description = r.Description ?? "",
                            Finish = r.FinishColorCode ?? "",
                            Length = r.Length * GetScale( Settings.ProfileMeasurement ),
                            Quantity = Math.Ceiling( r.Quantity ),
                            Cost = r.Cost
                        } );
                    }
                }
                catch( Exception e )
                {
                    // A failure partway through an item keeps the records already added from it,
                    // then moves on to the next item.
                    Logger.Send( LogType.Error, "", "V6ComClient.GetProfiles: skipping item — " + Describe( e ) );
                }
            }
            return result;
        }
    }
}
