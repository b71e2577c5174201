/*
 * Links to a ProductDimensionUnit by ID, and its popup editor shows the unit's code, description,
 * dimension flags, formula and format.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes;

public class ProductDimensionUnitLink : DimensionUnitLink<ProductDimensionUnit>
{
    private Guid _id;

    [CodePopupEditor(typeof(ProductDimensionUnit),
        "Code",
        "Description",
        "HasQuantity",
        "HasLength",
        "HasWidth",
        "HasHeight",
        "HasWeight",
        "Formula",
        "Format"
    )]
    public override Guid ID
    {
        get { return GetValue(typeof(Guid), ref _id, "ID"); }
        // Returns early when the ID is unchanged; otherwise it stores the ID and raises a change
        // notice carrying the old and new values.
        set
        {
            if (_id == value)
                return;
            object before = ID;
            SetValue(typeof(Guid), ref _id, "ID", value);
            OnPropertyChanged("ID", before, ID);
        }
    }
}
