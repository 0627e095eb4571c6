namespace ApplicationOptimization.Models.Interfaces
{
    /// <summary>
    /// Crash counts per executable name.
    /// </summary>
    public interface ICrashHistoryManager
    {
        void RecordCrash(string gameName);

        int GetCrashCount(string gameName);
    }
}
