namespace SYNEFEN.Remote.Stubs;

/// <summary>
/// The attachment store: POST /files/upload?sessionId=&amp;fileName= stores the body and answers
/// {"key": "..."}; GET /files/{key} serves it back to anyone. Files live in a temp folder.
/// </summary>
public static class Files
{
    public static string CreateStore() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "synefen-remote-stub-files", Guid.NewGuid().ToString("N"))).FullName;

    public static void MapFiles(this WebApplication app, string root)
    {
        app.MapPost("/files/upload", async (HttpRequest request, string? sessionId, string? fileName) =>
        {
            var key = $"{Safe(sessionId, "session")}/{Guid.NewGuid():N}/{Safe(fileName, "file")}";
            var path = Path.Combine(root, key);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using (var file = File.Create(path))
            {
                await request.Body.CopyToAsync(file, request.HttpContext.RequestAborted);
            }
            return Results.Json(new { key });
        });

        app.MapGet("/files/{**key}", (string key) =>
        {
            var path = Path.GetFullPath(Path.Combine(root, key));
            return path.StartsWith(root + Path.DirectorySeparatorChar) && File.Exists(path)
                ? Results.File(path, "application/octet-stream")
                : Results.NotFound();
        });
    }

    /// <summary>One path segment: no folders, no dots-only names.</summary>
    private static string Safe(string? name, string fallback)
    {
        name = Path.GetFileName(name ?? "");
        foreach (var c in Path.GetInvalidFileNameChars()) { name = name.Replace(c, '_'); }
        return name.Trim('.').Length == 0 ? fallback : name;
    }
}
