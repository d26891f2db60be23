using System;
using Godot;
using Quamevel.Stubs;

namespace Quamevel.Hokm;

/// <summary>
/// A newer build fetched from the site, on a platform that installs what the site gives: when the
/// house tells of a newer edition, it is brought down into the user data in the background, and once
/// it is here the door offers to put it in, or puts it in as the player leaves.
/// </summary>
public static class SiteUpdate
{
    static string Folder => Launch.Sandbox ? "user://sandbox/newer" : "user://newer";

    /// <summary>What Newer had said when the fetch was started, so a new word starts it again.</summary>
    static int _askedAt = -1;
    /// <summary>How much has come, 0 to 1, while fetching; null when nothing is being fetched.</summary>
    static volatile float _came = -1f;
    static string _file;
    static bool _cardShown;
    static bool _later;
    static double _since;

    /// <summary>A fetch is under way or a fetched build waits.</summary>
    public static bool On => _came >= 0f || _file != null;

    /// <summary>The note while the build is coming down, null otherwise.</summary>
    public static string Telling => _came >= 0f && _file == null
        ? Words.T("a newer Hokm is on its way: {0}%", Mathf.RoundToInt(_came * 100f))
        : null;

    /// <summary>The note once the build is here, null otherwise.</summary>
    public static string Ready => _file != null ? Words.T("a newer Hokm is here: tap to put it in") : null;

    /// <summary>Once a frame: starts the fetch when the house has told of a newer edition, and has the banner read again as it comes.</summary>
    public static void Watch(double delta)
    {
        if (!SiteSide.Installs) return;
        if ((Newer.Must || Newer.Should) && _askedAt != Newer.Said && !On)
        {
            _askedAt = Newer.Said;
            Fetch(Newer.At);
        }
        // The banner is read again about once a second while the count goes up.
        _since += delta;
        if (Telling != null && _since >= 1.0) { _since = 0; Newer.Stir(); }
    }

    /// <summary>Whether to put up the card offering the fetched build: once, when it is here.</summary>
    public static bool ShowTheCard()
    {
        if (_file == null || _cardShown || _later) return false;
        _cardShown = true;
        return true;
    }

    /// <summary>The card's "install it".</summary>
    public static void Press() => TakeNow();

    /// <summary>The card's "later": the build is put in when the player leaves.</summary>
    public static void Later() => _later = true;

    /// <summary>The player is leaving the door: a build put off for later goes in now.</summary>
    public static void Leaving()
    {
        if (_later && _file != null) TakeNow();
    }

    /// <summary>Hands the fetched build to the platform's installer.</summary>
    public static void TakeNow()
    {
        if (_file == null) return;
        if (!SiteSide.Install(_file)) GD.Print("[newer] the installer did not take the build");
    }

    /// <summary>Takes a waiting build; false when none waits.</summary>
    public static bool Take()
    {
        if (_file == null) return false;
        TakeNow();
        return true;
    }

    static void Fetch(string at)
    {
        string folder = ProjectSettings.GlobalizePath(Folder);
        _came = 0f;
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                System.IO.Directory.CreateDirectory(folder);
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(10) };
                using var answer = await http.GetAsync(at, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
                answer.EnsureSuccessStatusCode();
                long whole = answer.Content.Headers.ContentLength ?? 0;
                string name = System.IO.Path.GetFileName(new Uri(at).AbsolutePath);
                string file = System.IO.Path.Combine(folder, name.Length > 0 ? name : "newer");
                string part = file + ".part";
                await using (var from = await answer.Content.ReadAsStreamAsync())
                await using (var to = System.IO.File.Create(part))
                {
                    var buffer = new byte[81920];
                    long got = 0;
                    int read;
                    while ((read = await from.ReadAsync(buffer)) > 0)
                    {
                        await to.WriteAsync(buffer.AsMemory(0, read));
                        got += read;
                        if (whole > 0) _came = Math.Min(1f, (float)got / whole);
                    }
                }
                System.IO.File.Move(part, file, true);
                _file = file;
                Callable.From(Newer.Stir).CallDeferred();
            }
            catch (Exception error) when (error is System.Net.Http.HttpRequestException or OperationCanceledException
                or System.IO.IOException or UnauthorizedAccessException or UriFormatException)
            {
                GD.Print($"[newer] the build was not fetched: {error.Message}");
            }
            finally
            {
                _came = -1f;
            }
        });
    }
}
