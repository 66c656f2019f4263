namespace uLobby
{
    /// <summary>
    /// Counts every attempt, and each attempt once more as successful or failed.
    /// </summary>
    public class OperationStatistic : Statistic
    {
        public readonly Statistic successful = new Statistic();

        public readonly Statistic failed = new Statistic();

        internal OperationStatistic()
        {
        }
    }
}
