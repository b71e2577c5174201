/*
 * Keeps one default tax code. Saving a default code clears the flag on every stored default, and
 * saving a non-default code when none exists makes it the default.
 */
using ObmeLor.Core;
using Selnoto.Classes;
using System.Linq;

namespace Selnoto.Stores
{
    internal class TaxCodeStore : BaseStore<TaxCode>
    {
        protected override void BeforeSave(TaxCode entity)
        {
            base.BeforeSave(entity);
            // The query doesn't leave out the entity's own ID, so a stored default code shows up
            // in the results.
            var query = Provider.Query<TaxCode>(
                FilterBuilder.IsEqualTo<TaxCode, bool>(Filter<TaxCode>.Where(x => x.Default), true)
            );
            if (entity.Default)
            {
                if (query.Rows.Any())
                {
                    var codes = query.Rows.Select(x => x.ToObject<TaxCode>()).ToArray();
                    foreach(var code in codes)
                        code.Default = false;
                    Provider.Save(codes);
                }

            }
            else
            {
                // For example, the first tax code ever saved becomes the default.
                if (!query.Rows.Any())
                    entity.Default = true;
            }
        }
    }
}
