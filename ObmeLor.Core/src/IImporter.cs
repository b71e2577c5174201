using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Serialization;

namespace ObmeLor.Core;


/// <summary>
/// IImporter defines the behaviour of importing a packet of data. IImporters are used
/// when importing a list of values (e.g. many Clients) from a CSV or Binary file.
/// </summary>
public interface IImporter
{

    /// <summary>
    /// Properties are the target names, and Fields are the names read from the file.
    /// </summary>
    string[] Properties { get; }

    string[] Fields { get; }

    bool HasHeader { get; set; }

    /// <summary>
    /// Which row holds the header, used when HasHeader is true.
    /// </summary>
    int HeaderRow { get; set; }


    /// <summary>
    /// Pairs each file field with a property.
    /// </summary>
    List<ImportMapping> Mappings { get; }

    IEnumerable<string> Log { get; }

    event ImportNotificationEvent OnNotify;
    event ImportLogEvent OnError;
    event ImportLogEvent OnLog;

    /// <summary>
    /// Raised before and after each row is processed.
    /// </summary>
    event ImportPreProcessEvent BeforeProcess;
    event ImportPostProcessEvent AfterProcess;

    /// <summary>
    /// Save and load are handed to the handlers of these events.
    /// </summary>
    event ImportSaveEvent OnSave;
    event ImportLoadEvent OnLoad;

    /// <summary>
    /// Returns whether the stream could be opened.
    /// </summary>
    bool Open(Stream stream);
    void Close();

    /// <summary>
    /// Returns an int count.
    /// </summary>
    int Import();

    /// <summary>
    /// Moves to the next row; false means there are no more rows.
    /// </summary>
    bool MoveNext();
    bool ReadHeader();
    /// <summary>
    /// The current row as field name to value.
    /// </summary>
    Dictionary<string, string> ReadLine();
}
