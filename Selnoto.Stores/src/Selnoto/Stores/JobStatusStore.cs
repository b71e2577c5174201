/*
 * Before a job status marked as default is saved, any other stored statuses still flagged as
 * default are loaded, cleared and saved, so the default flag moves to the status being saved.
 */
using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Scripting;

using System;
using System.Linq;
using System.Linq.Expressions;

namespace Selnoto.Stores
{
    internal class JobStatusStore : BaseStore<JobStatus>
    {
        protected override void BeforeSave(JobStatus entity)
        {
            base.BeforeSave(entity);
            // Statuses that are not default skip the query entirely.
            if (!entity.Default)
                return;
            // The filter excludes the entity's own ID, so re-saving the current default does not
            // clear it.
            var toUnset = Provider
                .Query<JobStatus>(
                    // Find all default statuses which aren't this one
                    FilterBuilder.IsNotEqualTo<JobStatus, Guid>(
                        FilterBuilder.IsEqualTo<JobStatus, bool>(
                            Filter<JobStatus>.Where(x => x.Default), true
                        ).And(x => x.ID), entity.ID
                    )
                );
            if (toUnset.Rows.Any())
            {
                var entities = toUnset.Rows.Select(x => x.ToObject<JobStatus>()).ToArray();
                foreach (var row in entities)
                    row.Default = false;
                Provider.Save(entities);
            }
        }
    }
}
