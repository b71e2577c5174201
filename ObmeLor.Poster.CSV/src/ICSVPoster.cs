/*
 * Contract for a non-script CSV poster; the engine calls BeforePost, then Process, then AfterPost,
 * and writes Process's export to a file.
 */
using ObmeLor.Core;
using ObmeLor.Scripting;
using System.Data.Common;

namespace ObmeLor.Poster.CSV
{
    [Caption("CSV")]
    public interface ICSVPoster<TEntity> : IPoster<TEntity, CSVPosterSettings>
        where TEntity: Entity, IPostable, IRemotable, IPersistent, new()
    {
        bool BeforePost(IDataModel<TEntity> model);
        ICSVExport<TEntity> Process(IDataModel<TEntity> model);
        void AfterPost(IDataModel<TEntity> model, IPostResult<TEntity> result);

    }
}
