using System.IO;
using System.Text;
using System.Xml;

namespace ObmeLor.Core;

public static class XmlHelperExtentions
{
    public static void LoadString(this XmlDocument xmlDocument, string xmlString, Encoding encoding = null)
    {
        // A null encoding falls back to UTF-8; the bytes are what the reader decodes.
        encoding ??= Encoding.UTF8;
        
        // Convert the string to a byte array using the specified encoding
        byte[] xmlBytes = encoding.GetBytes(xmlString); 

        // Load the XML document from the byte array
        using (var ms = new MemoryStream(xmlBytes)) {
            ms.Flush();
            // The stream is rewound before loading so the reader starts at the first byte.
            ms.Position = 0;
            xmlDocument.Load(ms);
        }
    }
}
