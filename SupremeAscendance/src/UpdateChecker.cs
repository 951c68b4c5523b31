using System;
using Godot;

/// <summary>Fetches version.json once and reports what it declared.</summary>
public sealed partial class UpdateChecker : Node
{
    /// <summary>This client's own version; a declared version above it raises the update notice.</summary>
    public const int VersionCode = 1;

    /// <summary>Fires once with the declared version, or not at all: a failed check is not an
    /// error shown to the player, it is simply no notice.</summary>
    public Action<int> LatestVersion;

    /// <summary>Check the manifest at <paramref name="url"/>. One attempt, no retry: this is
    /// a courtesy notice and a blocked connection should not leave anything behind.</summary>
    public void Check(string url)
    {
        var request = new HttpRequest();
        AddChild(request);
        request.RequestCompleted += (result, code, _, body) =>
        {
            // Any result except a successful transfer with status 200 is dropped without a report.
            if (result == (long)HttpRequest.Result.Success && code == 200) Report(body);
            request.QueueFree();
        };
        // If the request cannot be started, the completion handler never runs, so the node is
        // freed here instead.
        if (request.Request(url) != Error.Ok) request.QueueFree();
    }

    private void Report(byte[] body)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            // A missing version field, or one that is not an int32, is skipped without a warning;
            // only a parse failure logs.
            if (doc.RootElement.TryGetProperty("version", out var v) && v.TryGetInt32(out var version))
                LatestVersion?.Invoke(version);
        }
        catch (Exception e)
        {
            GD.PushWarning($"version.json unreadable: {e.Message}");
        }
    }
}
