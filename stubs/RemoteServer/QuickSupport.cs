// Part of the stand-in for the SYNEFEN Remote server (not in this tree): the quick-support API.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace SYNEFEN.Remote.Stubs;

/// <summary>
/// POST /api/quicksupport registers a session and answers its id, invitation code, password and
/// link; GET /api/quicksupport/{code} gives the supporter the session of a code; fatal errors are
/// posted to /api/quicksupport/errors and listed there.
/// </summary>
public static class QuickSupport
{
    public static void MapQuickSupport(this WebApplication app)
    {
        var byCode = new ConcurrentDictionary<string, string>();
        var errors = new ConcurrentQueue<JsonElement>();

        app.MapPost("/api/quicksupport", (HttpRequest request) =>
        {
            string sessionId = Guid.NewGuid().ToString();
            string code = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
            byCode[code] = sessionId;
            string password = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
            string link = $"{request.Scheme}://{request.Host}/api/quicksupport/{code}";
            return Results.Json(new { sessionId, invitationCode = code, password, invitationLink = link });
        });
        app.MapGet("/api/quicksupport/{code}", (string code) =>
            byCode.TryGetValue(code, out var sessionId) ? Results.Json(new { sessionId }) : Results.NotFound());
        app.MapPost("/api/quicksupport/errors", (JsonElement error) =>
        {
            errors.Enqueue(error.Clone());
            return Results.Ok();
        });
        app.MapGet("/api/quicksupport/errors", () => Results.Json(errors.ToArray()));
    }
}
