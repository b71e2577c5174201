/*
 * Defines the repository and read-only row for stock warehouses. The model's cache argument is
 * optional and defaults to null before it is passed to CoreRepository, and the shell exposes code,
 * description and the active and default flags, each tied by nameof to the same-named entity field
 * in ConfigureColumns.
 */
using System;
using System.ComponentModel;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Interactivity;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using ObmeLor.Clients;


namespace PRS.Avalonia;

public class StockWarehouseModel : CoreRepository<StockWarehouseModel, StockWarehouseShell, StockWarehouse>
{
    public StockWarehouseModel(IModelHost host, Func<Filter<StockWarehouse>> filter, Func<string>? cache = null) : base(host, filter, cache)
    {
    }
}

public class StockWarehouseShell : Shell<StockWarehouseModel, StockWarehouse>
{
    /// <summary>
    /// All four properties are getter only, so this shell offers no way to edit a warehouse.
    /// </summary>
    public string Code => Get<string>(nameof(Code));
    public string Description => Get<string>(nameof(Description));
    public bool Active => Get<bool>(nameof(Active));
    public bool Default => Get<bool>(nameof(Default));

    protected override void ConfigureColumns(ShellColumns<StockWarehouseModel, StockWarehouse> columns)
    {
        columns
            .Map(nameof(Code), x => x.Code)
            .Map(nameof(Description), x => x.Description)
            .Map(nameof(Active), x => x.Active)
            .Map(nameof(Default), x => x.Default);
    }
}
