namespace Docker.Core.Logging
{
    /// <summary>
    /// Logs nothing.
    /// </summary>
    public class NullLogger : ILogger
    {
        public void Info(string message)
        {
        }

        public void Warning(string message)
        {
        }

        public void Error(string message)
        {
        }
    }
}
