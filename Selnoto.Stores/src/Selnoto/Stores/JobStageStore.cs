/*
 * Keeps a parent job stage's dates spanning those of its children. CheckParentDates sets the
 * parent's start to the earliest child start and its end to the latest child end, then marks the
 * parent as a header. It then repeats the check one level up the tree. The save and delete hooks
 * here only call the base hooks.
 */
using Selnoto.Classes;
using ObmeLor.Core;

using System.Linq;

namespace Selnoto.Stores
{
    internal class JobStageStore : BaseStore<JobStage>
    {
        void CheckParentDates(JobStage stage)
        {
            if (stage.Parent.IsValid())
            {
                var parent = Query(FilterBuilder.IsEqualTo(Filter<JobStage>.Where(x => x.ID), stage.Parent.ID)).ToObjects<JobStage>().FirstOrDefault();
                if (parent != null)
                {
                    // The dates start at the opposite extremes, so the first child's dates always
                    // replace them. For example, children running from the 1st to the 5th and from
                    // the 3rd to the 9th give the parent the 1st to the 9th.
                    var startDate = System.DateTime.MaxValue;
                    var endDate = System.DateTime.MinValue;

                    var children = Query(FilterBuilder.IsEqualTo(Filter<JobStage>.Where(x => x.Parent.ID), stage.Parent.ID)).ToObjects<JobStage>();
                    if(children.Any())
                    {
                        foreach (var child in children)
                        {
                            startDate = startDate > child.StartDate ? child.StartDate : startDate;
                            endDate = endDate < child.EndDate ? child.EndDate : endDate;
                        }
                        parent.IsHeader = true;
                    }
                    else
                    {
                        // When no children are found, the parent takes the given stage's own dates
                        // and is no longer a header.
                        startDate = stage.StartDate;
                        endDate = stage.EndDate;
                        parent.IsHeader = false;
                    }
                    parent.StartDate = startDate;
                    parent.EndDate = endDate;
                    // Only a parent whose values actually changed is saved and checked against its
                    // own parent. An unchanged parent ends the upward walk, which is what stops
                    // the recursion.
                    if(parent.IsChanged())
                    {
                        Save(parent, "");
                        CheckParentDates(parent);
                    }
                }
            }
        }

        protected override void AfterSave(JobStage entity)
        {
            base.AfterSave(entity);
        }
        protected override void AfterDelete(JobStage entity)
        {
            base.AfterDelete(entity);
        }
    }
}
