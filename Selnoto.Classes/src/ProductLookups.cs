/*
 * Configures how Product records appear as lookup choices. It fetches a fixed column set plus the
 * default instance's stock dimension columns, shows each choice by name alone, keeps only
 * unexpired products, and orders them by code.
 */
using ObmeLor.Core;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Selnoto.Classes
{
    public class ProductLookups : EntityLookup<Product>
    {
        public override Columns<Product> DefineColumns()
        {
            // The dimension helper wraps the base columns: ID, Code, Name, tax code, purchase GL
            // and NettCost. It adds every StockDimensions column reached through
            // DefaultInstance.Dimensions.
            return Dimensions.AddDimensionsColumns<Product, StockDimensions>(Columns.None<Product>()
                                                                              .Add(x => x.ID, x => x.Code, x => x.Name, x => x.TaxCode.ID, x => x.PurchaseGL.ID, x => x.NettCost),
                x => x.DefaultInstance.Dimensions, Dimensions.ColumnsType.All);
        }


        public override string FormatLookup(Dictionary<string, object?> values, IEnumerable<string> exclude)
        {
            // Only the Name entry is read, so values must contain a "Name" key. The exclude list
            // is not consulted.
            return $"{values["Name"]}";
        }

        public override Filter<Product>? DefineFilter()
        {
            // A product counts as current only while Expired equals DateTime.MinValue. Any real
            // expiry date removes it from the lookup.
            return FilterBuilder.IsEqualTo(Filter<Product>.Where(x => x.Expired), DateTime.MinValue);
        }

        public override SortOrder<Product>? DefineSortOrder()
        {
            return new SortOrder<Product>(x => x.Code);
        }
    }
}
