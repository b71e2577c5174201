/*
 * Re-saves every Document that has non-empty Data. Each pass queries up to 1000 such documents
 * with only ID and Data loaded, then saves them through a Document store created once before the
 * loop. The update returns true as soon as a query finds none.
 */
using System;
using System.Linq;

using ObmeLor.Core;
using ObmeLor.Database;

namespace PRS.Shared.Database_Update_Scripts
{ 
    internal class Update_7_55 : DatabaseUpdateScript
    {
        public override VersionNumber Version => new VersionNumber(7, 55);

        public override bool Update()
        {
            var store = DbFactory.FindStore<Document>(Guid.Empty, "", Platform.Service, CoreUtils.GetVersion(), Logger.New());
            var total = 0;
            var count = 1000;
            while (true)
            {
                var documents = DbFactory.NewProvider(Logger.Main)
                    .Query(
                        Filter<Document>.Where(x => x.Data).IsNotEqualTo(null).And(x => x.Data).IsNotEqualTo(Array.Empty<byte>()),
                        Columns.None<Document>().Add(x => x.ID).Add(x => x.Data),
                        range: CoreRange.Database(1000)
                    ).ToList<Document>();
            
                if (documents.Count == 0)
                {
                    return true;
                }

                store.Save(documents, "");
            
                total += count;

                // Logs once per ten batches: after the tenth batch, total is 10000, 10000 / 1000 =
                // 10, and 10 % 10 == 0.
                if (total / count % 10 == 0)
                {
                    Logger.Send(LogType.Information, "", $"Converted {total} documents");
                }
            }
        }
        
    }
}
