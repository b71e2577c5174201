/*
 * Three database update scripts move data into newer fields. One gives products a default
 * ProductInstance built from their stock level, style and dimensions, one copies requisition item
 * Quantity into ActualQuantity, and one turns the text Kanban Category into the Status enum and
 * then blanks it. Each script loads only the rows that still need the change and only the columns
 * it touches, alters the loaded objects, saves them and returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Database;

namespace PRS.Shared
{
    public class Update_7_48_ProductInstances : DatabaseUpdateScript
    {
        public override VersionNumber Version
        {
            get
            {
                return new VersionNumber(7,48);
            }
        }
        public override bool Update()
        {
            // Only products with no default instance are selected, so products that are already
            // linked are skipped.
            var products = DbFactory.NewProvider(Logger.Main).Query<Product>(
                FilterBuilder.IsEqualTo<Product, Guid>(Filter<Product>.Where(x => x.DefaultInstance.ID), Guid.Empty),
                Columns.None<Product>().Add(x => x.ID).Add(x => x.DefaultStyle.ID).Add(x => x.MinimumStockLevel)
                    .Add(x => x.Dimensions.Unit.ID).Add(x => x.Dimensions.Quantity).Add(x => x.Dimensions.Length).Add(x => x.Dimensions.Width)
                    .Add(x => x.Dimensions.Height).Add(x => x.Dimensions.Weight).Add(x => x.Dimensions.Value).Add(x => x.Dimensions.UnitSize)
            ).ToObjects<Product>();

            var list = new List<Tuple<Product, ProductInstance>>();
            foreach (var product in products)
            {
                // A product with zero minimum stock, no default style and no dimension unit gets
                // no instance and keeps an empty DefaultInstance.
                if (product.MinimumStockLevel != 0 || product.DefaultStyle.ID != Guid.Empty || product.Dimensions.Unit.ID != Guid.Empty)
                {
                    var instance = new ProductInstance();
                    instance.Product.ID = product.ID;
                    // The value is set by property name, using the Product property's name on the
                    // instance.
                    instance.SetPropertyValue(nameof(Product.MinimumStockLevel), product.MinimumStockLevel);
                    instance.Dimensions.CopyFrom(product.Dimensions, false);
                    instance.Style.ID = product.DefaultStyle.ID;
                    
                    list.Add(new Tuple<Product, ProductInstance>(product, instance));
                }
            }
            Logger.Send(LogType.Information, "", $"Creating ProductInstances for {list.Count} products.");
            // Instances are saved before products because the loop below reads each instance's ID
            // after this save and stores it on its product.
            DbFactory.NewProvider(Logger.Main).Save(list.Select(x => x.Item2));
            foreach (var (product, instance) in list)
                product.DefaultInstance.ID = instance.ID;
            DbFactory.NewProvider(Logger.Main).Save(list.Select(x => x.Item1));

            return true;
        }
    }

    public class Update_7_48_RequisitionActualQuantity: DatabaseUpdateScript
    {
        public override VersionNumber Version
        {
            get
            {
                return new VersionNumber(7, 48);
            }
        }

        public override bool Update()
        {
            Logger.Send(LogType.Information, "", "Updating Quantity -> ActualQuantity");
            // Selects items whose ActualQuantity is 0 but whose Quantity is not. An item with
            // Quantity 5 and ActualQuantity 0 ends with ActualQuantity 5, while items that already
            // hold an ActualQuantity are left alone.
            var list = DbFactory.NewProvider(Logger.Main).Query<RequisitionItem>(
                FilterBuilder.IsNotEqualTo(
                    FilterBuilder.IsEqualTo(
                        Filter<RequisitionItem>.Where(x => x.ActualQuantity), 0.0
                    ).And(x => x.Quantity), 0.0
                ), Columns.None<RequisitionItem>().Add(x => x.ID).Add(x => x.Quantity).Add(x => x.ActualQuantity)
            ).ToObjects<RequisitionItem>().ToList();
            foreach (var @item in list)
                item.ActualQuantity = item.Quantity;
            DbFactory.NewProvider(Logger.Main).Save(list);
            return true;
        }
    }

    public class Update_7_54 : DatabaseUpdateScript
    {
        public override VersionNumber Version
        {
            get
            {
                return new VersionNumber(7, 54);
            }
        }

        private KanbanStatus CalculateStatus(string category)
        {
            // Matching is exact and case-sensitive, so blank, null and any unrecognised text, such
            // as "open" or "Done", all map to Open.
            if (String.IsNullOrWhiteSpace(category) || category.Equals("Open")) return KanbanStatus.Open;
            if (category.Equals("In Progress")) return KanbanStatus.InProgress;
            if (category.Equals("Waiting")) return KanbanStatus.Waiting;
            if (category.Equals("Complete")) return KanbanStatus.Complete;
            return KanbanStatus.Open;
        }


        public override bool Update()
        {
            // Category is named by string and read through GetPropertyValue, not through a typed
            // member, and only rows with a non-empty Category are loaded.
            var list = DbFactory.NewProvider(Logger.Main).Query(typeof(Kanban),
                (IFilter)new Filter<Kanban>("Category").IsNotEqualTo(""),
                Columns.None<Kanban>().Add(x => x.ID).Add(x => x.Status).Add("Category")).ToList<Kanban>();

            foreach (var kanban in list)
            {
                kanban.Status = CalculateStatus(kanban.GetPropertyValue("Category") as string);
                // Blanking Category after mapping means a second run finds none of these rows.
                kanban.SetPropertyValue("Category", "");
            }

            DbFactory.NewProvider(Logger.Main).Save(list);

            return true;
        }
    }
}
