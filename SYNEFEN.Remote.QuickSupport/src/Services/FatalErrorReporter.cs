using System;
using System.Threading.Tasks;
using log4net;

namespace SYNEFEN.Remote.QuickSupport.Services
{
    /// <summary>Sends a fatal error to the server; a failed report is only logged.</summary>
    public static class FatalErrorReporter
    {
        private static readonly ILog log = LogManager.GetLogger(nameof(FatalErrorReporter));

        public static async Task ReportAsync(ApiCommunicationService apiService, string quickSupportId, string errorMessage, Exception exception)
        {
            // The error is logged locally first, so it is kept even when the report fails.
            log.Error($"Fatal error: {errorMessage}", exception);
            try
            {
                // A null exception is sent as null details.
                await apiService.ReportErrorAsync(quickSupportId, errorMessage, exception?.ToString());
            }
            catch (Exception reportFailure)
            {
                // The failure is swallowed, so the caller's fatal-error path goes on.
                log.Warn("The error could not be reported to the server", reportFailure);
            }
        }
    }
}
