using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using SYNEFEN.Remote.Lib;

namespace SYNEFEN.Remote.QuickSupport.Services
{
    /// <summary>What the server answers for a new quick-support session.</summary>
    public sealed record QuickSupportSession(string SessionId, string InvitationCode, string Password, string InvitationLink);

    /// <summary>
    /// The server's HTTP API as QuickSupport uses it: registering a session and reporting a fatal
    /// error. The server is the one <see cref="ServerSettings.BaseUrl"/> names.
    /// </summary>
    public class ApiCommunicationService
    {
        private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public string BaseUrl { get; } = ServerSettings.BaseUrl;

        public async Task<QuickSupportSession> RegisterQuickSupportAsync()
        {
            using var response = await http.PostAsync(BaseUrl + "/api/quicksupport", null);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<QuickSupportSession>()
                   ?? throw new InvalidOperationException("The server answered no quick-support session.");
        }

        public async Task ReportErrorAsync(string quickSupportId, string errorMessage, string details)
        {
            using var response = await http.PostAsJsonAsync(BaseUrl + "/api/quicksupport/errors",
                new { quickSupportId, errorMessage, details });
            response.EnsureSuccessStatusCode();
        }
    }
}
