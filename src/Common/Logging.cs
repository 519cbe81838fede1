using System;

namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    /// <summary>
    /// A log whose calls can be chained
    /// </summary>
    public interface IDtpLog
    {
        IDtpLog Error(string message);
        IDtpLog Error(Exception exception, string message);
        IDtpLog Warning(string message);
        IDtpLog Info(string message);
        IDtpLog Debug(string message);
        IDtpLog Verbose(string message);
    }

    /// <summary>
    /// Writes each message as a line "level logId: message" to the standard error
    /// </summary>
    public class DtpLog : IDtpLog
    {
        private readonly string _logId;

        public DtpLog(string logId) => _logId = logId;

        public IDtpLog Error(string message) => Write(nameof(Error), message);
        public IDtpLog Error(Exception exception, string message) => Write(nameof(Error), $"{message}: {exception}");
        public IDtpLog Warning(string message) => Write(nameof(Warning), message);
        public IDtpLog Info(string message) => Write(nameof(Info), message);
        public IDtpLog Debug(string message) => Write(nameof(Debug), message);
        public IDtpLog Verbose(string message) => Write(nameof(Verbose), message);

        private IDtpLog Write(string level, string message)
        {
            Console.Error.WriteLine($"{level} {_logId}: {message}");
            return this;
        }
    }
}

namespace Torritix.TechHub.Sdk.Exceptions
{
    /// <summary>
    /// An error of the diagnostics platform
    /// </summary>
    public class DtpException : Exception
    {
        public DtpException(string message) : base(message)
        {
        }
    }
}
