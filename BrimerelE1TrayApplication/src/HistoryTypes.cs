namespace Brimerel.E1.TrayApplication
{
    /// <summary>
    /// NO_HISTORY is 0, so a field that was never assigned means no history.
    /// </summary>
    public enum HistoryTypes
    {
        /// <summary>
        /// History not in use
        /// </summary>
        NO_HISTORY = 0,

        /// <summary>
        /// History is in use but no previous data exists
        /// </summary>
        INITIAL_TO_HISTORY = 1,

        /// <summary>
        /// History is in use and there's previous data to go to
        /// </summary>
        HISTORY_IN_USE = 2
    }
}
