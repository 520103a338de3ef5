// Stand-in for the maker's PegasusLoggingService logging package, which no registry serves: only the
// members the library calls, logging for real through Microsoft.Extensions.Logging.
using Microsoft.Extensions.Logging;
using PegasusLoggingService.Business.Data;

namespace PegasusLoggingService.Business.Abstract
{
    public interface ILogService
    {
        void LogInformation(string message, params LogParameter[] parameters);
        void LogWarning(string message);
        void LogError(string message, Exception? exception = null);
    }

    public interface ILogService<T> : ILogService
    {
    }

    /// <summary>
    /// Writes through ILogger&lt;T&gt;; a host registers it as the open generic ILogService&lt;&gt;.
    /// </summary>
    public class LogService<T> : ILogService<T>
    {
        private readonly ILogger<T> _logger;

        public LogService(ILogger<T> logger)
        {
            _logger = logger;
        }

        public void LogInformation(string message, params LogParameter[] parameters)
        {
            var text = string.Join("", parameters.Select(p => $" {p.Name}={p.Value}"));
            _logger.LogInformation("{Message}{Parameters}", message, text);
        }

        public void LogWarning(string message) => _logger.LogWarning("{Message}", message);

        public void LogError(string message, Exception? exception = null) => _logger.LogError(exception, "{Message}", message);
    }
}

namespace PegasusLoggingService.Business.Data
{
    public class LogParameter
    {
        public string Name { get; }
        public object? Value { get; }

        private LogParameter(string name, object? value)
        {
            Name = name;
            Value = value;
        }

        public static LogParameter Custom(string name, object? value) => new(name, value);
    }
}

namespace PegasusLoggingService.Infrastructure.Application
{
    public class ErrorModel
    {
        public int Code { get; set; }
        public string Message { get; set; } = "";
    }
}

namespace PegasusLoggingService.Infrastructure.Exceptions
{
    using PegasusLoggingService.Infrastructure.Application;

    public class ValidationException : Exception
    {
        public Dictionary<string, ErrorModel> Errors { get; }

        public ValidationException(Dictionary<string, ErrorModel> errors) : base("Validation failed")
        {
            Errors = errors;
        }
    }
}
