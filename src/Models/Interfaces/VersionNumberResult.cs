namespace ApplicationOptimization.Models.Interfaces
{
    /// <summary>
    /// The result of a driver version query. Success is false when the query itself failed, with
    /// Message telling why; Exists is false when the driver is not installed.
    /// </summary>
    public class VersionNumberResult
    {
        public bool Success { get; set; }

        public bool Exists { get; set; }

        public string Message { get; set; }

        public VersionNumber Version { get; set; }

        public bool Enabled { get; set; }
    }
}
