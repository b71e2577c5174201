/*
 * Wraps a MailKit folder for the core mail layer and opens it read-write when it is built, if it
 * is still closed, so Name, Count and later calls work on an open folder.
 */
using MailKit;
using ObmeLor.Core;

namespace ObmeLor.Mail
{
    public class IMAPMailFolder : ICoreMailFolder
    {
        private IMAPMailFolder()
        {
        }

        public IMAPMailFolder(IMailFolder folder)
        {
            Folder = folder;
            if (!folder.IsOpen)
                folder.Open(FolderAccess.ReadWrite);
        }

        public IMailFolder Folder { get; }

        public string Name { get { return Folder.Name; } }

        public int Count { get { return Folder.Count; } }
    }
}
