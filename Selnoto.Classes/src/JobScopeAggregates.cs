/*
 * Defines computed figures for a JobScope: a link type carrying a scope ID, one subtract formula
 * and seven summing aggregates. Each aggregate names a child field to total and a Links map whose
 * single entry matches the child's Scope.ID to the JobScope's ID, so a scope's total is the sum
 * over the children that point at it. Three aggregates sum invoice line amounts (ex tax, tax and
 * inc tax), two sum activity cost and sell, and two sum cost centre cost and sell. The uninvoiced
 * formula subtracts the scope's InvoiceExTax from its own ExTax.
 */
using System;
using System.Linq.Expressions;
using System.Collections.Generic;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    
    /// <summary>
    /// A link to a JobScope whose ID override stores through GetValue and SetValue and raises
    /// OnPropertyChanged only when the Guid actually changes, capturing the previous ID first.
    /// </summary>
    public class InternalJobScopeLink : EntityLink<JobScope>
    {
        private Guid _id;
        public override Guid ID
        {
            get => GetValue(typeof(Guid), ref _id, nameof(ID));
            set
            {
                if (_id == value)
                    return;
                object before = ID;
                SetValue(typeof(Guid), ref _id, nameof(ID), value);
                OnPropertyChanged(nameof(ID), before, ID);
            }
        }
    }

    public class JobScopeInvoiceExTax : CoreAggregate<JobScope, InvoiceLine, double>
    {
        /// <summary>
        /// Summed per scope: two invoice lines of 100 and 250 ExTax on the same scope give 350.
        /// </summary>
        public override Expression<Func<InvoiceLine, double>> Aggregate => x => x.ExTax;

        public override AggregateCalculation Calculation => AggregateCalculation.Sum;

        public override Dictionary<Expression<Func<InvoiceLine, object>>, Expression<Func<JobScope, object>>> Links
        {
            get
            {
                var links = new Dictionary<Expression<Func<InvoiceLine, object>>, Expression<Func<JobScope, object>>>();
                // The key is the child-side path and the value is the parent-side path, so a line
                // whose Scope.ID equals the JobScope's ID counts toward that scope. The getter
                // builds a fresh dictionary on each read.
                links.Add(InvoiceLine => InvoiceLine.Scope.ID, JobPrice => JobPrice.ID); 	
                return links;
            }
        }
    }

    /// <summary>
    /// Sums the Tax amounts of invoice lines by scope, so together with JobScopeInvoiceExTax and
    /// JobScopeInvoiceIncTax it yields three totals over the same lines.
    /// </summary>
    public class JobScopeInvoiceTax : CoreAggregate<JobScope, InvoiceLine, double>
    {
        public override Expression<Func<InvoiceLine, double>> Aggregate => x => x.Tax;

        public override AggregateCalculation Calculation => AggregateCalculation.Sum;

        public override Dictionary<Expression<Func<InvoiceLine, object>>, Expression<Func<JobScope, object>>> Links
        {
            get
            {
                var links = new Dictionary<Expression<Func<InvoiceLine, object>>, Expression<Func<JobScope, object>>>();
                links.Add(InvoiceLine => InvoiceLine.Scope.ID, JobPrice => JobPrice.ID); 	
                return links;
            }
        }
    }

    public class JobScopeInvoiceIncTax : CoreAggregate<JobScope, InvoiceLine, double>
    {
        public override Expression<Func<InvoiceLine, double>> Aggregate => x => x.IncTax;

        public override AggregateCalculation Calculation => AggregateCalculation.Sum;

        public override Dictionary<Expression<Func<InvoiceLine, object>>, Expression<Func<JobScope, object>>> Links
        {
            get
            {
                var links = new Dictionary<Expression<Func<InvoiceLine, object>>, Expression<Func<JobScope, object>>>();
                links.Add(InvoiceLine => InvoiceLine.Scope.ID, JobPrice => JobPrice.ID); 	
                return links;
            }
        }
    }

    /// <summary>
    /// A local formula whose Operator is Subtract, so the modifier is taken from Value: for
    /// example, ExTax 1000 with InvoiceExTax 600 gives 400.
    /// </summary>
    public class JobScopeUninvoicedExTax : IFormula<JobScope, double>
    {
        public Expression<Func<JobScope, double>> Value => x => x.ExTax;

        /// <summary>
        /// Modifiers is rebuilt as a new array on each access; here it has a single entry.
        /// </summary>
        public Expression<Func<JobScope, double>>[] Modifiers => new Expression<Func<JobScope, double>>[]
        {
            x => x.InvoiceExTax
        };

        public FormulaOperator Operator => FormulaOperator.Subtract;

        public FormulaType Type => FormulaType.Local;
    }

    /// <summary>
    /// Totals Cost over every JobScopeActivity whose Scope.ID matches, so activities costing 40 and
    /// 60 give 100. JobScopeActivitySell does the same for Sell.
    /// </summary>
    public class JobScopeActivityCost : CoreAggregate<JobScope, JobScopeActivity, double>
    {
        public override Expression<Func<JobScopeActivity, double>> Aggregate => x => x.Cost;

        public override AggregateCalculation Calculation => AggregateCalculation.Sum;

        public override Dictionary<Expression<Func<JobScopeActivity, object>>, Expression<Func<JobScope, object>>> Links
        {
            get
            {
                var links = new Dictionary<Expression<Func<JobScopeActivity, object>>, Expression<Func<JobScope, object>>>();
                links.Add(JobScopeActivity => JobScopeActivity.Scope.ID, JobScope => JobScope.ID); 	
                return links;
            }
        }
    }

    public class JobScopeActivitySell : CoreAggregate<JobScope, JobScopeActivity, double>
    {
        public override Expression<Func<JobScopeActivity, double>> Aggregate => x => x.Sell;

        public override AggregateCalculation Calculation => AggregateCalculation.Sum;

        public override Dictionary<Expression<Func<JobScopeActivity, object>>, Expression<Func<JobScope, object>>> Links
        {
            get
            {
                var links = new Dictionary<Expression<Func<JobScopeActivity, object>>, Expression<Func<JobScope, object>>>();
                links.Add(JobScopeActivity => JobScopeActivity.Scope.ID, JobScope => JobScope.ID);
                return links;
            }
        }
    }

    /// <summary>
    /// Uses the same scope matching as the activity aggregates but over JobScopeCostCentre rows,
    /// summing Cost here and Sell in JobScopeCostCentreSell.
    /// </summary>
    public class JobScopeCostCentreCost : CoreAggregate<JobScope, JobScopeCostCentre, double>
    {
        public override Expression<Func<JobScopeCostCentre, double>> Aggregate => x => x.Cost;

        public override AggregateCalculation Calculation => AggregateCalculation.Sum;

        public override Dictionary<Expression<Func<JobScopeCostCentre, object>>, Expression<Func<JobScope, object>>> Links
        {
            get
            {
                var links = new Dictionary<Expression<Func<JobScopeCostCentre, object>>, Expression<Func<JobScope, object>>>();
                links.Add(JobScopeCostCentre => JobScopeCostCentre.Scope.ID, JobScope => JobScope.ID);   
                return links;
            }
        }
    }
    
    public class JobScopeCostCentreSell : CoreAggregate<JobScope, JobScopeCostCentre, double>
    {
        public override Expression<Func<JobScopeCostCentre, double>> Aggregate => x => x.Sell;

        public override AggregateCalculation Calculation => AggregateCalculation.Sum;

        public override Dictionary<Expression<Func<JobScopeCostCentre, object>>, Expression<Func<JobScope, object>>> Links
        {
            get
            {
                var links = new Dictionary<Expression<Func<JobScopeCostCentre, object>>, Expression<Func<JobScope, object>>>();
                links.Add(JobScopeCostCentre => JobScopeCostCentre.Scope.ID, JobScope => JobScope.ID);
                return links;
            }
        }
    }
}
