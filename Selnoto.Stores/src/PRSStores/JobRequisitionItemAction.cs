namespace PRSStores
{
    /// <summary>
    /// Change kinds for a job requisition item: created, updated, deleted or none.
    /// </summary>
    public enum JobRequisitionItemAction
    {
        Created,
        Updated,
        Deleted,
        None
    }
}
