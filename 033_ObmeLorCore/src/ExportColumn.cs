namespace ObmeLor.Core
{
    [UserTracking(false)]
    public class ExportColumn : Entity, ILicense<CoreLicense>
    {
        [AutoProperty]
        public string Property { get => Get<string>("Property"); set => Set("Property", value); }
        [AutoProperty]
        public string Name { get => Get<string>("Name"); set => Set("Name", value); }
        [AutoProperty]
        public string Format { get => Get<string>("Format"); set => Set("Format", value); }
    }
}
