/*
 * Reports unhandled exceptions from the WPF dispatcher, the AppDomain and unobserved tasks. Each
 * report goes to the emergency log first and then to the regular logger. An AppDomain object that
 * is not an Exception is reported with a null exception.
 */
using Microsoft.Extensions.Logging;

namespace QuavaNor.DraroDex.Diagnostics;

public sealed class UnhandledExceptionReporter
{
    private readonly ILogger<UnhandledExceptionReporter> _logger;
    private readonly IEmergencyExceptionLog _emergencyLog;

    public UnhandledExceptionReporter(ILogger<UnhandledExceptionReporter> logger, IEmergencyExceptionLog emergencyLog)
    {
        _logger = logger;
        _emergencyLog = emergencyLog;
    }

    public void ReportDispatcher(Exception exception)
    {
        _emergencyLog.Write("WPF Dispatcher", exception, "Unhandled exception");
        _logger.LogCritical(exception, "Unhandled WPF Dispatcher exception");
    }

    public void ReportAppDomain(object exceptionObject, bool isTerminating)
    {
        // The AppDomain event object need not be an Exception; such values are reported with a
        // null exception and their own message.
        if (exceptionObject is Exception exception)
        {
            _emergencyLog.Write("AppDomain", exception, $"Unhandled exception; IsTerminating={isTerminating}");
            _logger.LogCritical(exception, "Unhandled AppDomain exception. IsTerminating={IsTerminating}", isTerminating);
        }
        else
        {
            _emergencyLog.Write("AppDomain", null, $"Unhandled non-CLR exception; IsTerminating={isTerminating}");
            _logger.LogCritical("Unhandled non-CLR AppDomain exception. IsTerminating={IsTerminating}", isTerminating);
        }
    }

    public void ReportUnobservedTask(Exception exception)
    {
        _emergencyLog.Write("TaskScheduler", exception, "Unobserved task exception");
        // Logged at Error, while the dispatcher and AppDomain reports use Critical.
        _logger.LogError(exception, "Unobserved task exception");
    }
}
