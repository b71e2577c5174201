/*
 * Loads digital forms, together with their entity-list layouts and their variables, in one
 * multi-query. BeforeLoad adds the two child queries, each filtered by forms that match the
 * model's effective filter. AfterLoad rebuilds the Layouts and Variables collections from the
 * results, with every shell's Parent set to this model. The static factories build a model limited
 * to forms whose AppliesTo matches a name.
 */
using System;
using System.Linq;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class DigitalFormModel : CoreRepository<DigitalFormModel, DigitalFormShell, DigitalForm>
{
    public DigitalFormModel(IModelHost host, Func<Filter<DigitalForm>> filter, Func<String>? filename = null) : base(host,
        filter, filename)
    {
        
    }

    /// <summary>
    /// Set to null! and only created in Initialize, so it must not be read before Initialize has
    /// run.
    /// </summary>
    public CoreObservableCollection<DigitalFormLayoutShell> Layouts { get; private set; } = null!;
    
    public CoreObservableCollection<DigitalFormVariableShell> Variables { get; private set; } = null!;

    protected override void Initialize()
    {
        base.Initialize();
        Layouts = new CoreObservableCollection<DigitalFormLayoutShell>();
        Variables = new CoreObservableCollection<DigitalFormVariableShell>();
    }

    protected override void BeforeLoad(MultiQuery query)
    {
        base.BeforeLoad(query);
        // Selects layouts whose form is among the forms matched by EffectiveFilter, whose Type is
        // EntityList and whose Active flag is true.
        query.Add<DigitalFormLayout>(
            Filter<DigitalFormLayout>
                .Where(x => x.Form.ID).InQuery(EffectiveFilter(), x => x.ID)
                .And(x => x.Type).IsEqualTo(DFLayoutType.EntityList)
                .And(x => x.Active).IsEqualTo(true),
            GetColumns<DigitalFormLayoutShell, DigitalFormLayout>()
        );

        // Uses the same form subquery, but with no type or active condition, so every variable of
        // the matched forms is fetched.
        query.Add<DigitalFormVariable>(
            Filter<DigitalFormVariable>
                .Where(x => x.Form.ID).InQuery(EffectiveFilter(), x => x.ID),
            GetColumns<DigitalFormVariableShell, DigitalFormVariable>());
    }

    protected override void AfterLoad(MultiQuery query)
    {
        base.AfterLoad(query);
        // ReplaceRange swaps out the whole collection, so rows from an earlier load do not linger.
        // Setting Parent lets DigitalFormLayoutShell.Form look up its form.
        Layouts.ReplaceRange(query.Get<DigitalFormLayout>().Rows.Select(x =>
            new DigitalFormLayoutShell() { Row = x, Parent = this }).ToArray());
        Variables.ReplaceRange(query.Get<DigitalFormVariable>().Rows.ToArray(x =>
            new DigitalFormVariableShell() { Row = x, Parent = this }));
    }

    /// <summary>
    /// For example, appliesTo "Delivery" filters on AppliesTo == "Delivery" and uses the filename
    /// "DigitalForm.Delivery".
    /// </summary>
    public static DigitalFormModel CreateModel(IModelHost host, String appliesTo)
    {
        return new DigitalFormModel(host,
            () => Filter<DigitalForm>.Where(x => x.AppliesTo).IsEqualTo(appliesTo),
            () => $"DigitalForm.{appliesTo}");
    }

    /// <summary>
    /// Only TParent's type name is used. TForm and TParentLink just constrain the call, so TParent
    /// = Delivery behaves like CreateModel(host, "Delivery").
    /// </summary>
    public static DigitalFormModel CreateModel<TForm, TParent, TParentLink>(IModelHost host)
        where TForm : IDigitalFormInstance<TParentLink>
        where TParentLink : IEntityLink<TParent>
    {
        return CreateModel(host, typeof(TParent).Name);
    }
}
