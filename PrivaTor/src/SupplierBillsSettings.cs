/*
 * Stores a user's selected grid filters for supplier bills, starting with an empty set.
 */
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    public  class SupplierBillsSettings: IUserConfigurationSettings
    {
        public DynamicGridSelectedFilterSettings Filters { get; set; } = new();
    }
}
