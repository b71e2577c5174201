/*
 * Describes a job document set by code and description, placing it under a job, folder,
 * discipline, type, category and a job ITP as its area.
 */
using System;

namespace Selnoto.Classes
{
    public interface IJobDocumentSet
    {
        String Code { get; set; }
        String Description { get; set; }
        JobLink Job { get; set; }
        JobDocumentSetFolderLink Folder { get; set; }
        JobDocumentSetDisciplineLink Discipline { get; set; }
        JobDocumentSetTypeLink Type { get; set; }
        JobDocumentSetCategoryLink Category { get; set; }
        JobITPLink Area { get; set; }
    }
}
