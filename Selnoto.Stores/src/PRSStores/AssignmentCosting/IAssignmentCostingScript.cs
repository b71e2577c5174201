namespace PRSStores.AssignmentCosting
{
    /// <summary>
    /// Stages a costing script implements, each receiving its own argument object.
    /// </summary>
    public interface IAssignmentCostingScript
    {
        public void BeforeProcess(BeforeProcessArgs args);

        public void AdjustTimeBlocks(AdjustTimeBlocksArgs args);
        public void ProcessTimeBlocks(ProcessTimeBlocksArgs args);
        public void AfterOvertime(AfterOvertimeArgs args);
    }
}
