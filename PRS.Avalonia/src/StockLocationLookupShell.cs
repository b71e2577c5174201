/*
 * Presents a stock location for lookup. Its code, description, area, type and favourite flag are
 * mapped from StockLocation columns in ConfigureColumns, and Get/Set store each value by property
 * name.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public class StockLocationLookupShell : Shell<StockLocationLookupModel, StockLocation>
    {
        public string Code
        {
            get => Get<string>();
            set => Set(value);
        }

        public string Description
        {
            get => Get<string>();
            set => Set(value);
        }

        public Guid AreaID
        {
            get => Get<Guid>();
            set => Set(value);
        }

        public string AreaCode
        {
            get => Get<string>();
            set => Set(value);
        }

        public string AreaDescription
        {
            get => Get<string>();
            set => Set(value);
        }

        /// <summary>
        /// Blank when the location has no area; otherwise it joins the area code and description
        /// with a colon. It is computed on read, and AreaCode and AreaDescription do not raise a
        /// change for it.
        /// </summary>
        public string AreaDisplay => AreaID == Guid.Empty ? "" : $"{AreaCode}: {AreaDescription}";

        public StockLocationType LocationType
        {
            get => Get<StockLocationType>();
            set => Set(value);
        }

        public bool Favourite
        {
            get => Get<bool>();
            set => Set(value);
        }

        protected override void ConfigureColumns(ShellColumns<StockLocationLookupModel, StockLocation> columns)
        {
            // Maps LocationType from the Type column; the other property names match their column
            // paths.
            columns.Map(nameof(Code), x => x.Code)
                .Map(nameof(Description), x => x.Description)
                .Map(nameof(AreaID), x => x.Area.ID)
                .Map(nameof(AreaCode), x => x.Area.Code)
                .Map(nameof(AreaDescription), x => x.Area.Description)
                .Map(nameof(LocationType), x => x.Type)
                .Map(nameof(Favourite), x => x.Favourite);
        }

        public override string[] TextSearchValues()
        {
            // Search matches only on the location code and description, not on the area or type.
            return new string[] { Code, Description };
        }
    }
}
