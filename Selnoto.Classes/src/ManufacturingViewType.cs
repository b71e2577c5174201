namespace Selnoto.Classes
{
    /// <summary>
    /// Full, Compact and Job differ in what the manufacturing view shows, as the member comments
    /// say.
    /// </summary>
    public enum ManufacturingViewType
    {
        Full = 0, // shows both cutting and machining
        Compact = 1, // shows only cutting
        Job = 2, // shows only cutting, and only for a single job, no work centre black dots
        JobPanel = Job
    }
}
