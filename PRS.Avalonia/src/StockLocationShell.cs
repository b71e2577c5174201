/*
 * Exposes a stock location as a bindable row whose properties read and write named values through
 * the inherited Get and Set helpers, each keyed by nameof of the property. ConfigureColumns pairs
 * those same names with paths on the StockLocation entity, including fields reached through its
 * Warehouse, Area, Job and Stocktake links, so a property and its column stay paired only while
 * the nameof key matches in both places. Three Display properties join a linked record's code and
 * name for showing, and TextSearchValues limits free-text matching to the location's own code and
 * description.
 */
using System;
using System.Linq.Expressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using Selnoto.Classes;

namespace PRS.Avalonia
{
    /// <summary>
    /// The generic arguments tie this shell to StockLocationModel and the StockLocation entity, and
    /// every column path below is written against StockLocation.
    /// </summary>
    public class StockLocationShell : Shell<StockLocationModel, StockLocation>
    {
        public string Code
        {
            get => Get<string>(nameof(Code));
            set => Set(value, true, nameof(Code));
        }

        public string Description
        {
            get => Get<string>(nameof(Description));
            set => Set(value, true, nameof(Description));
        }

        public Guid AreaID
        {
            get => Get<Guid>(nameof(AreaID));
            set => Set(value, true, nameof(AreaID));
        }

        public string AreaCode
        {
            get => Get<string>(nameof(AreaCode));
            set => Set(value, true, nameof(AreaCode));
        }

        public string AreaDescription
        {
            get => Get<string>(nameof(AreaDescription));
            set => Set(value, true, nameof(AreaDescription));
        }

        /// <summary>
        /// Empty when no area is linked (AreaID is Guid.Empty), otherwise code and description
        /// joined by a colon, e.g. AreaCode "A1" and AreaDescription "Racking" give "A1: Racking";
        /// it is computed on each read and is not a mapped column.
        /// </summary>
        public string AreaDisplay => AreaID != Guid.Empty ? $"{AreaCode}: {AreaDescription}" : "";

        public Guid WarehouseID
        {
            get => Get<Guid>(nameof(WarehouseID));
            set => Set(value, true, nameof(WarehouseID));
        }

        public string WarehouseCode
        {
            get => Get<string>(nameof(WarehouseCode));
            set => Set(value, true, nameof(WarehouseCode));
        }

        public string WarehouseDescription
        {
            get => Get<string>(nameof(WarehouseDescription));
            set => Set(value, true, nameof(WarehouseDescription));
        }

        /// <summary>
        /// Same rule as AreaDisplay; because the test is on the ID, a linked warehouse with a blank
        /// code still yields ": " followed by its description.
        /// </summary>
        public string WarehouseDisplay => WarehouseID != Guid.Empty ? $"{WarehouseCode}: {WarehouseDescription}" : "";

        public Guid JobID
        {
            get => Get<Guid>(nameof(JobID));
            set => Set(value, true, nameof(JobID));
        }

        public string JobNumber
        {
            get => Get<string>(nameof(JobNumber));
            set => Set(value, true, nameof(JobNumber));
        }

        public string JobName
        {
            get => Get<string>(nameof(JobName));
            set => Set(value, true, nameof(JobName));
        }

        /// <summary>
        /// Uses the job number rather than a code, e.g. JobNumber "1042" and JobName "Fitout" give
        /// "1042: Fitout"; empty when JobID is Guid.Empty.
        /// </summary>
        public string JobDisplay => JobID != Guid.Empty ? $"{JobNumber}: {JobName}" : "";

        public StockLocationType LocationType
        {
            get => Get<StockLocationType>(nameof(LocationType));
            set => Set(value, true, nameof(LocationType));
        }

        public bool Active
        {
            get => Get<bool>(nameof(Active));
            set => Set(value, true, nameof(Active));
        }

        public bool Default
        {
            get => Get<bool>(nameof(Default));
            set => Set(value, true, nameof(Default));
        }

        public bool Favourite
        {
            get => Get<bool>(nameof(Favourite));
            set => Set(value, true, nameof(Favourite));
        }

        /// <summary>
        /// Getter only, so holdings can be shown through this shell but not edited.
        /// </summary>
        public double Holdings => Get<double>(nameof(Holdings));

        /// <summary>
        /// Only the linked stocktake's ID is held here, taken from Stocktake.ID.
        /// </summary>
        public Guid StocktakeId
        {
            get => Get<Guid>(nameof(StocktakeId));
            set => Set(value, true, nameof(StocktakeId));
        }

        public DateTime LastStocktake
        {
            get => Get<DateTime>(nameof(LastStocktake));
            set => Set(value, true, nameof(LastStocktake));
        }

        public StockTakeFrequency StocktakeFrequency
        {
            get => Get<StockTakeFrequency>(nameof(StocktakeFrequency));
            set => Set(value, true, nameof(StocktakeFrequency));
        }

        public DateTime NextStocktake
        {
            get => Get<DateTime>(nameof(NextStocktake));
            set => Set(value, true, nameof(NextStocktake));
        }

        protected override void ConfigureColumns(
            ShellColumns<StockLocationModel, StockLocation> columns
        )
        {
            // Dotted paths such as x.Warehouse.Code pull fields from linked records, so each ID
            // and text field of a link is mapped separately and must be listed for its property to
            // get a value; LocationType reads the entity's Type field.
            columns
                .Map(nameof(Code), x => x.Code)
                .Map(nameof(Description), x => x.Description)
                .Map(nameof(WarehouseID), x => x.Warehouse.ID)
                .Map(nameof(WarehouseCode), x => x.Warehouse.Code)
                .Map(nameof(WarehouseDescription), x => x.Warehouse.Description)
                .Map(nameof(AreaID), x => x.Area.ID)
                .Map(nameof(AreaCode), x => x.Area.Code)
                .Map(nameof(AreaDescription), x => x.Area.Description)
                .Map(nameof(JobID), x => x.Job.ID)
                .Map(nameof(JobNumber), x => x.Job.JobNumber)
                .Map(nameof(JobName), x => x.Job.Name)
                .Map(nameof(LocationType), x => x.Type)
                .Map(nameof(Active), x => x.Active)
                .Map(nameof(Default), x => x.Default)
                .Map(nameof(Favourite), x => x.Favourite)
                .Map(nameof(Holdings), x => x.Holdings)
                .Map(nameof(StocktakeId), x => x.Stocktake.ID)
                .Map(nameof(LastStocktake), x => x.LastStocktake)
                .Map(nameof(StocktakeFrequency), x => x.StocktakeFrequency)
                .Map(nameof(NextStocktake), x => x.NextStocktake);

        }

        /// <summary>
        /// Only Code and Description are offered for text search, so area, warehouse and job text
        /// do not match a search string.
        /// </summary>
        public override string[] TextSearchValues()
        {
            return new[] { Code, Description };
        }
    }
}
