/*
 * Wraps an Exchange Web Services folder for the ICoreMailFolder interface, exposing its display
 * name as Name and its total item count as Count.
 */
using Microsoft.Exchange.WebServices.Data;

namespace ObmeLor.Mail
{
    public class ExchangeMailFolder : ICoreMailFolder
    {
        private ExchangeMailFolder()
        {
            
        }
        
        public ExchangeMailFolder(Microsoft.Exchange.WebServices.Data.Folder folder)
        {
            Folder = folder;
        }

        public Microsoft.Exchange.WebServices.Data.Folder Folder { get; }

        public string Name => Folder.DisplayName;

        public int Count => Folder.TotalCount;
    }
}
