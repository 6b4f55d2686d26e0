namespace Docker.Core.Logging
{
    public interface ILogger
    {
        void Info(string message);

        void Warning(string message);

        void Error(string message);
    }
}
