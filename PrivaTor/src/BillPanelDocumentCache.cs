/*
 * Holds a single shared document cache for the bill panel, whose entries have a maximum age of one
 * hour.
 */
using System;



using System.Windows;
using System.Windows.Controls;

using ObmeLor.Clients;
using ObmeLor.Core;


namespace PrivaTor
{
    public class BillPanelDocumentCache : DocumentCache
    {
        private static BillPanelDocumentCache _cache;

        public override TimeSpan MaxAge => TimeSpan.FromHours(1);

        public static BillPanelDocumentCache Cache
        {
            get
            {
                // The instance is fetched or registered on first access and then reused for every
                // later call.
                if (_cache == null)
                    _cache = DocumentCaches.GetOrRegister<BillPanelDocumentCache>();
                return _cache;
            }
        }

        public BillPanelDocumentCache() : base("BillPanelDocumentCache") { }
    }
}
