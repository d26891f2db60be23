using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Stubs;

namespace Quamevel.Hokm;

/// <summary>
/// Signing in on a provider's word, Google's or Apple's: the providers offered, the phone's own
/// Google sheet where there is one (its nonce, answer and token), and otherwise the errand page the
/// browser is sent to with the word the house gave.
/// </summary>
public static class Vouching
{
    /// <summary>Where the house's errand pages are.</summary>
    const string ErrandHome = "https://cardhouse.example/errand/";

    static readonly (string Label, string Provider)[] Providers =
    {
        ("Google", "google"),
        ("Apple", "apple"),
    };

    /// <summary>The providers a player may sign in with, by label and by the name the house knows.</summary>
    public static IEnumerable<(string Label, string Provider)> Offered() => Providers;

    /// <summary>Whether any provider is offered.</summary>
    public static bool Any => Offered().Any();

    /// <summary>Whether the phone shows Google's own sign-in sheet, so the browser is not needed.</summary>
    public static bool OnThePhone => OS.GetName() == "Android" && SignInSheet.There;

    /// <summary>The provider's mark at the size given, or null when the art is not there.</summary>
    public static Texture2D Mark(string provider, int size)
    {
        string path = $"res://assets/vouch/{provider}.png";
        if (!ResourceLoader.Exists(path)) return null;
        var image = GD.Load<Texture2D>(path).GetImage();
        image.Resize(size, size, Image.Interpolation.Lanczos);
        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>A fresh nonce for one ask of the sheet.</summary>
    public static string Nonce() =>
        Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Shows Google's sheet for this nonce.</summary>
    public static void AskGoogle(string nonce) => SignInSheet.Ask(nonce);

    /// <summary>The sheet's answer: "ready", "closed", "failed", or null while it has not answered.</summary>
    public static string Answer => SignInSheet.Answer;

    /// <summary>The provider's token once the sheet's answer is ready.</summary>
    public static string Token() => SignInSheet.Token;

    /// <summary>Forgets the sheet's last answer.</summary>
    public static void Forget() => SignInSheet.Forget();

    /// <summary>The errand page the browser is sent to for this provider, carrying the house's word.</summary>
    public static string ErrandAt(string provider, string word) =>
        $"{ErrandHome}{Uri.EscapeDataString(provider)}?word={Uri.EscapeDataString(word)}&lang={Uri.EscapeDataString(Words.Code)}";
}
