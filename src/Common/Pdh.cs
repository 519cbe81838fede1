namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    /// <summary>
    /// A query of performance counters: each collection takes a sample of all its counters
    /// </summary>
    public interface IPdhQuery
    {
        IPdhCounter CreateCounter(string objectName, string counterName);
        /// <summary>
        /// A counter created after a collection has no sample from that collection.
        /// </summary>
        void CollectData();
    }

    /// <summary>
    /// A performance counter of a query
    /// </summary>
    public interface IPdhCounter
    {
        /// <summary>
        /// The value of the counter from the samples collected so far
        /// </summary>
        T ReadValue<T>();
    }
}
