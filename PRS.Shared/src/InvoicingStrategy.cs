namespace PRS.Shared
{
    /// <summary>
    /// Which stock movements count as a job's invoiceable materials.
    /// </summary>
    public enum InvoicingStrategy
    {
        /// <summary>Materials received into the job.</summary>
        Normal,
        /// <summary>Materials issued to the job, and stock moved out of it to another job; their quantities are negated.</summary>
        WeatherboardsMoveToWoodSupplier,
        Waiter = WeatherboardsMoveToWoodSupplier
    }

    /// <summary>How chargeable time becomes invoice lines.</summary>
    public enum InvoiceTimeCalculation
    {
        /// <summary>One line per assignment.</summary>
        Detailed,
        /// <summary>One line per activity.</summary>
        Activity,
        /// <summary>A single "Labour" line.</summary>
        Collapsed,
        Individual = Detailed,
        None = Collapsed
    }

    /// <summary>How chargeable materials become invoice lines.</summary>
    public enum InvoiceMaterialCalculation
    {
        /// <summary>One line per stock movement.</summary>
        Detailed,
        /// <summary>One line per product.</summary>
        Product,
        /// <summary>One line per cost centre.</summary>
        CostCentre,
        /// <summary>A single "Materials" line.</summary>
        Collapsed,
        AllMaterials = Detailed,
        ProductCode = Product,
        None = Collapsed
    }

    /// <summary>How chargeable expenses become invoice lines.</summary>
    public enum InvoiceExpensesCalculation
    {
        /// <summary>One line per bill line.</summary>
        Detailed,
        /// <summary>A single "Expenses" line.</summary>
        Collapsed,
        DoNotCalculate = Collapsed,
        None = Collapsed
    }
}
