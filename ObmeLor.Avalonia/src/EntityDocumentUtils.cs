/*
 * Stores a picked or captured file as a Document and links it to an entity shell. The document is
 * saved first because the shell copies its ID afterwards, then the shell is saved with the same
 * audit message.
 */
using System;
using System.Linq;

using ObmeLor.Avalonia.Platform;
using ObmeLor.Clients;
using ObmeLor.Core;

using JetBrains.Annotations;

namespace ObmeLor.Avalonia;

public static class EntityDocumentUtils
{
    [CanBeNull]
    public static T? SaveDocument<T>(MobileDocument? image, Func<T?> shell, string auditmessage) where T : IEntityDocumentShell
    {
        var item = shell();
        // A null shell from the factory skips all saving and is returned as is.
        if (item != null)
        {
            var document = new Document
            {
                FileName = image!.FileName,
                Data = image.Data,
                CRC = image.Data!.CalculateCRC(),
                TimeStamp = DateTime.Now
            };

            new Client<Document>().Save(document, auditmessage);
            item.DocumentID = document.ID;
            item.FileName = document.FileName;
            if (!image.IsPDF())
            {
                if(item.Thumbnail == null || !item.Thumbnail.Any())
                    item.Thumbnail = PlatformTools.ImageTools.CreateThumbnail(document.Data, 256, 256);
            }
            item.Save(auditmessage);    
        }
       
        return item;
    }
}
