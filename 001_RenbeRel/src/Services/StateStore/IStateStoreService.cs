namespace RenbeRel.Services.StateStore
{
    public enum StateType
    {
        /// <summary>
        /// The latest model of each type.
        /// </summary>
        Current,
        /// <summary>
        /// Every kept event, oldest first.
        /// </summary>
        Replay
    }

    /// <summary>
    /// Persists the models the service publishes, so their last state survives a restart.
    /// </summary>
    public interface IStateStoreService
    {
        /// <summary>
        /// Index of the last stored event; -1 when the store is empty.
        /// </summary>
        long GetLatestIndex();

        /// <summary>
        /// Empties the store, then stores model unless it is null.
        /// </summary>
        void Init(object model);

        void UpdateModelForCurrentState(object model);

        /// <summary>
        /// The stored models as their own types, in the order they were stored.
        /// </summary>
        IEnumerable<object> LoadState(StateType stateType);
    }

    public class StateStoreServiceException : Exception
    {
        public StateStoreServiceException(string message) : base(message) { }
    }
}
