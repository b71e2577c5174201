// Stand-in for Syncfusion.Compression.Base (paid and not served; the XlsIO package brings it in): the zip archive members the program calls, handed on to System.IO.Compression.
using System.IO.Compression;

namespace Syncfusion.Compression.Zip
{
    /// <summary>A zip file built in memory from items, written out by Save.</summary>
    public class ZipArchive
    {
        private readonly List<ZipArchiveItem> _items = new();

        public void AddItem(ZipArchiveItem item) => _items.Add(item);

        public void Save(string fileName)
        {
            using var file = File.Create(fileName);
            using var zip = new System.IO.Compression.ZipArchive(file, ZipArchiveMode.Create);
            foreach (var item in _items)
            {
                using var entry = zip.CreateEntry(item.ItemName).Open();
                item.DataStream.Position = 0;
                item.DataStream.CopyTo(entry);
            }
        }

        /// <summary>Releases the streams of the items that own theirs.</summary>
        public void Close()
        {
            foreach (var item in _items.Where(x => x.ControlStream))
                item.DataStream.Dispose();
            _items.Clear();
        }
    }

    public class ZipArchiveItem
    {
        public ZipArchiveItem(ZipArchive archive, string itemName, Stream dataStream, bool controlStream, FileAttributes attributes)
        {
            ItemName = itemName;
            DataStream = dataStream;
            ControlStream = controlStream;
        }

        public string ItemName { get; }
        public Stream DataStream { get; }
        public bool ControlStream { get; }
    }
}
