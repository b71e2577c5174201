/*
 * Two aggregates over ManufacturingTemplateStage rows grouped by their ManufacturingTemplate: one
 * sums stage Time and one counts stage IDs. ManufacturingTemplate names them in Aggregate
 * attributes on its Time and Stages properties. Both join child to parent by matching the stage's
 * Template.ID to the template's ID.
 */
using System;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class ManufacturingTemplateTime : CoreAggregate<ManufacturingTemplate, ManufacturingTemplateStage, TimeSpan>
    {
        public override System.Linq.Expressions.Expression<Func<ManufacturingTemplateStage, TimeSpan>> Aggregate
        {
            // Sums each linked stage's Time, so stages of 0:30 and 1:15 on one template give 1:45.
            get { return (x => x.Time); }
        }
            
        public override AggregateCalculation Calculation
        {
            get { return AggregateCalculation.Sum; }
        }

        public override System.Collections.Generic.Dictionary<Expression<Func<ManufacturingTemplateStage, object?>>, Expression<Func<ManufacturingTemplate, object?>>> Links
        {
            get
            {
                // A new dictionary is built on every read; its key is the child-side path and its
                // value is the parent-side path it must equal.
                var links = new System.Collections.Generic.Dictionary<Expression<Func<ManufacturingTemplateStage, object?>>, Expression<Func<ManufacturingTemplate, object?>>>();

                links.Add(ManufacturingTemplateStage => ManufacturingTemplateStage.Template.ID, ManufacturingTemplate => ManufacturingTemplate.ID);

                return links;
            }
        }
    }

    public class ManufacturingTemplateStages : CoreAggregate<ManufacturingTemplate, ManufacturingTemplateStage, Guid>
    {
        public override System.Linq.Expressions.Expression<Func<ManufacturingTemplateStage, Guid>> Aggregate
        {
            // Counts stage IDs, so a template with three linked stages gives 3.
            get { return (x => x.ID); }
        }

        public override AggregateCalculation Calculation
        {
            get { return AggregateCalculation.Count; }
        }

        public override System.Collections.Generic.Dictionary<Expression<Func<ManufacturingTemplateStage, object?>>, Expression<Func<ManufacturingTemplate, object?>>> Links
        {
            get
            {
                var links = new System.Collections.Generic.Dictionary<Expression<Func<ManufacturingTemplateStage, object?>>, Expression<Func<ManufacturingTemplate, object?>>>();

                links.Add(ManufacturingTemplateStage => ManufacturingTemplateStage.Template.ID, ManufacturingTemplate => ManufacturingTemplate.ID);

                return links;
            }
        }
    }

}
