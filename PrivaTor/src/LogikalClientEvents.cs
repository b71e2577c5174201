/*
 * Defines Logikal response and client-supplying callbacks and an elevation selection type.
 */
using System.Security.Cryptography;
using System.Windows;
using ObmeLor.Integration.Logikal;
using Newtonsoft.Json.Linq;
using ObmeLor.Core;
using ObmeLor.Client;

namespace PrivaTor
{
    public delegate void LogikalResponseEvent(ObmeLor.Integration.Logikal.LogikalResponse response);
    public delegate LogikalClient LogikalClientEvent(object sender);

    public enum LogikalElevationSelectionType
    {
        BOM,
        /// <summary>
        /// Alias of BOM that shares value 0, while Elevation is 1; a switch cannot list both BOM
        /// and BillOfMaterials as cases.
        /// </summary>
        BillOfMaterials = BOM,
        Elevation
    }
}
