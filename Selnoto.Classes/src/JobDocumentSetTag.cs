/*
 * Stores tags for a job: each one is owned by a single Job through IOneToMany<Job>, is typed by
 * JobDocumentSetTagType and carries a free-text description. It uses the same job document rights
 * as milestone types.
 */
using ObmeLor.Core;
using System;

namespace Selnoto.Classes
{
    [Caption("Document Tags")]
    [EntitySecurity(typeof(CanView<JobDocument>), typeof(CanEdit<JobDocument>), typeof(CanEdit<JobDocument>))]
    public class JobDocumentSetTag : Entity, IRemotable, IPersistent,
        ILicense<ProjectManagementLicense>, IOneToMany<Job>
    {
        [NullEditor]
        public JobLink Job { get => _Job; set => SetProperty(ref _Job, value); }
        private JobLink _Job;

        [NullEditor]
        [EditorSequence(1)]
        public JobDocumentSetTagType Type { get => _Type; set => SetProperty(ref _Type, value); }
        private JobDocumentSetTagType _Type;

        [TextBoxEditor]
        [EditorSequence(2)]
        public string Description { get => _Description; set => SetProperty(ref _Description, value); }
        private string _Description;
    }

    /// <summary>
    /// Abstract, so only a subclass can serve as a tag link; it copies Description alone.
    /// </summary>
    public abstract class JobDocumentSetTagLink : EntityLink<JobDocumentSetTag>
    {

        public string Description { get => _Description; set => SetProperty(ref _Description, value); }
        private string _Description;
    }
}
