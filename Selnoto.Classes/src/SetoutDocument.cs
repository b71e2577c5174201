/*
 * Declares the records that hang off a Setout: an attached document that carries staging data, and
 * a digital form instance. Two lookup generators limit the choice of digital forms to active ones
 * that apply to Setout, one generator for Setout and one for SetoutForm.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// The second and third security types are both CanEdit on Setout.
    /// </summary>
    [EntitySecurity(typeof(CanView<Setout>), typeof(CanEdit<Setout>), typeof(CanEdit<Setout>))]
    [UserTracking(typeof(ManufacturingPacket))]
    public class SetoutDocument : EntityDocument<SetoutLink>, ILicense<ManufacturingLicense>
    {
        private StagingData _staging;
        [EditorSequence("Staging", 1)]
        public StagingData Staging
        {
            get => GetValue(ref _staging);
            set => SetValue(ref _staging, value);
        }
    }

    [UserTracking("Digital Forms")]
    [Caption("Digital Forms")]
    [EntitySecurity(typeof(CanView<Setout>), typeof(CanEdit<Setout>), typeof(CanEdit<Setout>))]
    public class SetoutForm : MovableEntityForm<Setout, SetoutLink, SetoutForm>, IDigitalForm
    {
        private SetoutLink _parent;

        [EntityRelationship(DeleteAction.Cascade)]
        [EditorSequence(998)]
        public override SetoutLink Parent
        {
            get => GetValue(ref _parent);
        }

        /// <summary>
        /// Automatically numbered forms get the "SM" prefix.
        /// </summary>
        public override string AutoIncrementPrefix() => "SM";
    }

    public class SetoutFormLookups : DigitalFormInstanceLookups<Setout, SetoutLink, SetoutForm>
    {

    }

    public class DigitalFormSetoutLookup : LookupDefinitionGenerator<DigitalForm, Setout>
    {
        public override Filter<DigitalForm> DefineFilter(Setout[] items)
        {
            // nameof(Setout) yields the text "Setout", so renaming the class changes which forms
            // match.
            return new Filter<DigitalForm>(x => x.Active).IsEqualTo(true).And(x => x.AppliesTo).IsEqualTo(nameof(Setout));
        }

        public override Columns<Setout> DefineFilterColumns()
        {
            return Columns.None<Setout>();
        }
    }

    public class DigitalFormSetoutFormLookup : LookupDefinitionGenerator<DigitalForm, SetoutForm>
    {
        public override Filter<DigitalForm> DefineFilter(SetoutForm[] items)
        {
            return new Filter<DigitalForm>(x => x.Active).IsEqualTo(true).And(x => x.AppliesTo).IsEqualTo(nameof(Setout));
        }

        public override Columns<SetoutForm> DefineFilterColumns()
        {
            // Unlike the Setout generator, this one asks for the parent's ID as a filter column.
            return Columns.None<SetoutForm>().Add(x => x.Parent.ID);
        }
    }
}
