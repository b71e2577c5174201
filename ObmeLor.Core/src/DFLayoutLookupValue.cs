/*
 * Stores a lookup selection: the display text as the entry's main value, and the selected ID and
 * any extra named values as sub-values. The key "ID" is skipped among the extras in both
 * directions so it is written and read only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObmeLor.Core
{

    public class DFLayoutLookupValue : IDFLayoutValue<Guid>
    {

        public Guid ID { get; set; }
        public String Text { get; set; }

        public Dictionary<String, object?> Values { get; set; }

        public DFLayoutLookupValue()
        {

            ID = Guid.Empty;
            Text = "";

            Values = new Dictionary<string, object?>();

        }

        public void Serialize(DFSaveStorageEntry storage)
        {
            storage.SetValue(Text);
            storage.AddValue("ID", ID);

            foreach (var pair in Values.Where(x => !string.Equals(x.Key, "ID")).ToArray())
            {
                if (pair.Value is byte[] array)
                {
                    // Byte arrays go through the blob path; every other value is stored as a plain
                    // sub-value.
                    storage.AddBlobValue(pair.Key, array);
                }
                else
                {
                    storage.AddValue(pair.Key, pair.Value);
                }
            }
        }

        public void Deserialize(DFLoadStorageEntry storage)
        {
            Text = storage.GetValue<String>() ?? string.Empty;
            ID = storage.GetValue<Guid>("ID");

            foreach (var (name, value) in storage.SubItems())
            {
                if (name.Equals("ID"))
                {
                    continue;
                }

                // Values is not cleared first and Dictionary.Add throws on a repeated name, so
                // names already present in Values make this throw.
                Values.Add(name, value);
            }
        }
    }

}
