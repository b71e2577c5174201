namespace ObmeLor.Core
{
    /// <summary>
    /// Interface applied to <see cref="Entity"/> types that represent entities that are string based
    /// and inherit <see cref="IAutoIncrement"/>. Since there is no defined IncrementPrefix or IncrementFormat
    /// in <see cref="IAutoIncrement"/>, this interface allows the system to calculate an appropriate
    /// Prefix and Format if there is no existing data to determine the next AutoIncrement value.
    /// </summary>
    public interface IStringAutoIncrement
    {
        /// <summary>
        /// Both methods are only needed when no existing value exists to derive the next one from.
        /// </summary>
        string AutoIncrementPrefix();
        string AutoIncrementFormat();

    }

    /// <summary>
    /// An entity numbered by a string field: the prefix followed by the formatted counter.
    /// </summary>
    public interface IStringAutoIncrement<T> : IAutoIncrement<T, string>, IStringAutoIncrement
    {
    }
}
