/*
 * Turns V6 gasket rows and quote-item component lists into V6Gasket and V6Component objects. For
 * gaskets, the text getSql builds from Settings.GasketSQL and V6Gasket.SQL goes to Query, with
 * FieldsToGasket mapping each row. For components, each quote item's BOMViewComponentList is
 * flattened into one list, and any item that fails is logged and skipped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Selnoto.Classes;
using ObmeLor.Core;
using PrivaTor.Integrations;
using PrivaTor.Integrations.V6;

namespace PrivaTor
{
    public partial class V6ComClient: IV6Client, IDisposable
    {
        public List<V6Gasket> GetGaskets(V6Project project, Func<string, string, string> getSql)
        {
            return Query(getSql(Settings.GasketSQL, V6Gasket.SQL), FieldsToGasket);
        }

        private V6Gasket FieldsToGasket(dynamic q)
        {
            // Quantity is multiplied and Cost divided by the same scale, so their product is kept:
            // with scale 1000, quantity 2 and cost 5000 become 2000 and 5.
            return new V6Gasket
            {
                Code = Str(q, "Code"),
                Description = Str(q, "Description"),
                Quantity = Dbl(q, "Quantity") * GetScale(Settings.GasketMeasurement),
                Cost = Dbl(q, "Cost") / GetScale(Settings.GasketMeasurement)
            };
        }

        private List<V6Component> GetComponents(List<object> quoteItems)
        {
            var components = new List<V6Component>();

            foreach (dynamic quoteItem in quoteItems)
            {
                try
                {
                    var viewComponents = quoteItem.BOMViewComponentList;
                    for (var i = 0; i < (int)viewComponents.Count; i++)
                    {
                        var component = viewComponents.item[i];
                        // Null text fields become empty strings, and PackSize is fixed at 1.0.
                        // Quantity and Cost are copied unscaled, unlike the gasket values.
                        components.Add(new V6Component
                        {
                            Code = component.Code ?? "",
                            Description = component.Description ?? "",
                            PackSize = 1.0,
                            Finish = component.FinishColorCode ?? "",
                            Quantity = component.Quantity,
                            Cost = component.Cost
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Components added before the failure stay in the list, and later items are
                    // still read.
                    Logger.Send(LogType.Error, "", "V6ComClient.GetComponents: skipping item — " + Describe(ex));
                }
            }

            return components;
        }
    }
}
