using System.Collections.Generic;
using Godot;
using SupremeAscendance.Core.Cognitive;
using SupremeAscendance.Net;

namespace SupremeAscendance.Game;

/// <summary>
/// The client's on-disk state under the app's sandboxed <c>user://</c>: the persistent player token
/// (generated once, then reused — the account stand-in) and the session so an app restart rejoins.
/// </summary>
public static class ClientStorage
{
    private const string TokenPath = "user://identity";
    private const string SessionPath = "user://session";
    private const string ProfilesPrefix = "user://profiles-";
    private const string ConsentPath = "user://consent";
    private const string UploadedPath = "user://uploaded";
    private const string CohortPath = "user://cohort";

    /// <summary>Profiles are per player, so switching identities never touches another's.</summary>
    private static string ProfilesPath(PlayerToken token) => ProfilesPrefix + token.Value;

    /// <summary>Appends one completed profile to the player's local log.</summary>
    public static void AppendProfile(PlayerToken token, ProfileRecord record)
    {
        // The file is opened in write mode, which truncates it, so the existing text is read first
        // and written back with the new line appended.
        var existing = LoadProfilesText(token);
        using var file = FileAccess.Open(ProfilesPath(token), FileAccess.ModeFlags.Write);
        // A failed open gives null, and the record is then silently dropped.
        file?.StoreString(existing + ProfileRecordCodec.Encode(record) + "\n");
    }

    /// <summary>Every decodable local profile, oldest first.</summary>
    public static IReadOnlyList<ProfileRecord> LoadProfiles(PlayerToken token) => ProfileRecordCodec.DecodeLog(LoadProfilesText(token));

    private static string LoadProfilesText(PlayerToken token)
    {
        if (!FileAccess.FileExists(ProfilesPath(token)))
        {
            return "";
        }

        using var file = FileAccess.Open(ProfilesPath(token), FileAccess.ModeFlags.Read);
        return file?.GetAsText() ?? "";
    }

    /// <summary>Caches the cohort snapshot.</summary>
    public static void SaveCohort(CognitiveStatsSnapshot snapshot)
    {
        using var file = FileAccess.Open(CohortPath, FileAccess.ModeFlags.Write);
        file?.StoreString(CohortStatsCodec.Encode(snapshot));
    }

    /// <summary>The cached cohort snapshot, or null if none has been stored.</summary>
    public static CognitiveStatsSnapshot? LoadCohort()
    {
        if (!FileAccess.FileExists(CohortPath))
        {
            return null;
        }

        using var file = FileAccess.Open(CohortPath, FileAccess.ModeFlags.Read);
        var text = file?.GetAsText();
        // A blank file counts the same as no file.
        return string.IsNullOrWhiteSpace(text) ? null : CohortStatsCodec.Decode(text);
    }

    /// <summary>True once the player has made a consent choice (either one).</summary>
    public static bool ConsentDecided() => FileAccess.FileExists(ConsentPath);

    /// <summary>True only when the player explicitly accepted uploading.</summary>
    public static bool ConsentAccepted()
    {
        if (!FileAccess.FileExists(ConsentPath))
        {
            return false;
        }

        using var file = FileAccess.Open(ConsentPath, FileAccess.ModeFlags.Read);
        // Any content other than "accepted", including a failed read, counts as not accepted.
        return file?.GetAsText().Trim() == "accepted";
    }

    /// <summary>Records the consent choice (a declined answer is still a choice, so the prompt is one-time).</summary>
    public static void SetConsent(bool accepted)
    {
        using var file = FileAccess.Open(ConsentPath, FileAccess.ModeFlags.Write);
        file?.StoreString(accepted ? "accepted" : "declined");
    }

    /// <summary>The stored upload count, or 0 if none is stored.</summary>
    public static int UploadedCount()
    {
        if (!FileAccess.FileExists(UploadedPath))
        {
            return 0;
        }

        using var file = FileAccess.Open(UploadedPath, FileAccess.ModeFlags.Read);
        // Missing, unreadable or non-numeric content reads as 0.
        return int.TryParse(file?.GetAsText().Trim(), out var n) ? n : 0;
    }

    public static void SetUploadedCount(int n)
    {
        using var file = FileAccess.Open(UploadedPath, FileAccess.ModeFlags.Write);
        file?.StoreString(n.ToString());
    }

    /// <summary>This player's persistent identity; created and persisted on first use.</summary>
    public static PlayerToken Token()
    {
        if (FileAccess.FileExists(TokenPath))
        {
            using var existing = FileAccess.Open(TokenPath, FileAccess.ModeFlags.Read);
            var stored = existing?.GetAsText().Trim();
            // An empty or blank stored token is replaced by a new one, just as if none had been
            // stored.
            if (!string.IsNullOrEmpty(stored))
            {
                return new PlayerToken(stored);
            }
        }

        // A 32-character hex GUID with no dashes.
        var fresh = System.Guid.NewGuid().ToString("N");
        using var file = FileAccess.Open(TokenPath, FileAccess.ModeFlags.Write);
        file?.StoreString(fresh);
        return new PlayerToken(fresh);
    }

    /// <summary>
    /// Forgets this player's local profiles, upload count and resumable session, then mints a new token,
    /// so play starts as a fresh identity.
    /// </summary>
    public static PlayerToken ResetIdentity()
    {
        // The old token is read first because the profile file name depends on it.
        var old = Token();

        using (var dir = DirAccess.Open("user://"))
        {
            // The consent choice and the cohort cache are kept; only per-identity state is
            // removed.
            dir?.Remove($"profiles-{old.Value}");
            dir?.Remove("uploaded");
            dir?.Remove("session");
        }

        var fresh = System.Guid.NewGuid().ToString("N");
        using var file = FileAccess.Open(TokenPath, FileAccess.ModeFlags.Write);
        file?.StoreString(fresh);
        return new PlayerToken(fresh);
    }

    /// <summary>Remembers the room and this client's seat so a restart can rejoin.</summary>
    public static void SaveSession(string code, int seat)
    {
        using var file = FileAccess.Open(SessionPath, FileAccess.ModeFlags.Write);
        // One line for the room code and one for the seat, in the order LoadSession reads them
        // back.
        file?.StoreLine(code);
        file?.StoreLine(seat.ToString());
    }

    /// <summary>The remembered room and seat, or null if none is stored.</summary>
    public static (string Code, int Seat)? LoadSession()
    {
        if (!FileAccess.FileExists(SessionPath))
        {
            return null;
        }

        using var file = FileAccess.Open(SessionPath, FileAccess.ModeFlags.Read);
        var code = file?.GetLine();
        // Both lines must be present, the code non-empty and the seat a whole number; otherwise
        // there is no session.
        return int.TryParse(file?.GetLine(), out var seat) && !string.IsNullOrEmpty(code) ? (code, seat) : null;
    }

    /// <summary>Forgets the remembered room.</summary>
    public static void ClearSession()
    {
        // This check makes clearing a session that does not exist do nothing.
        if (!FileAccess.FileExists(SessionPath))
        {
            return;
        }

        using var dir = DirAccess.Open("user://");
        dir?.Remove("session");
    }
}
