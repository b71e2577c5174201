/*
 * Presents a job document set milestone file as a read-only document shell. It flattens the file's
 * document name and ID, its thumbnail, and the set's job, code, description, category, type, area,
 * discipline, folder and set IDs into properties. It also supplies the values used for text
 * search.
 */
using System;
using System.ComponentModel;

using ObmeLor.Core;

using ObmeLor.Avalonia;
using Selnoto.Classes;
using System.Linq.Expressions;

namespace PRS.Avalonia
{ 
    public class JobDocumentSetShell : Shell<JobDocumentSetModel, JobDocumentSetMileStoneFile>, IDocumentShell
    {
        public Guid EntityID => Get<Guid>();
        public string Code => Get<string>();
        public string Name => Get<string>();
        public string FileName => Get<string>();
        public byte[] Thumbnail => Get<byte[]>();
        public Guid CategoryID => Get<Guid>();
        public Guid ItpID => Get<Guid>();
        public Guid TypeID => Get<Guid>();
        public Guid DisciplineID => Get<Guid>();
        public Guid FolderID => Get<Guid>();
        public Guid DocumentSetID => Get<Guid>();
        
        protected override void ConfigureColumns( ShellColumns<JobDocumentSetModel, JobDocumentSetMileStoneFile> columns )
        {
            columns
                .Map(() => FileName, x => x.Document.FileName)
                .Map(() => Thumbnail, x => x.Thumbnail)
                .Map(() => ID, x => x.Document.ID)
                .Map(() => EntityID, x => x.Entity.DocumentSet.Job.ID)
                .Map(() => Code, x => x.Entity.DocumentSet.Code)
                .Map(() => Name, x => x.Entity.DocumentSet.Description)
                .Map(() => CategoryID, x => x.Entity.DocumentSet.Category.ID)
                .Map(() => TypeID, x => x.Entity.DocumentSet.Type.ID)
                .Map(() => ItpID, x => x.Entity.DocumentSet.Area.ID)
                .Map(() => DisciplineID, x => x.Entity.DocumentSet.Discipline.ID)
                .Map(() => FolderID, x => x.Entity.DocumentSet.Folder.ID)
                .Map(() => DocumentSetID, x => x.Entity.DocumentSet.ID);
        }

        public override string[] TextSearchValues()
        {
            // Search matches against file name, set code and set description, in that order.
            return [FileName, Code, Name];
        }
        
        
    }
     
}
