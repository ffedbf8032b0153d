using System;
using System.Collections.Generic;
using Talvelor.Shell.Core.Scheme;

namespace Talvelor.Shell.Core.Windows;

/// <summary>
/// Microphone and camera requests from a page and its frames: granted on
/// the origin this host opened, refused for remote pages, and asked about
/// for other web sites.
/// </summary>
public static class PermissionPolicy
{
    public const string MicrophonePhrase = "%@ wants to use your microphone";
    public const string CameraPhrase = "%@ wants to use your camera";
    public const string WhoAsksPhrase = "The website is asking, not Talvelor. Your answer counts only this time.";
    public const string AllowOncePhrase = "Allow once";
    public const string DontAllowPhrase = "Don't allow";

    public static FrameMedia FrameRequest(string uri, string frameAddress, string opened)
    {
        // Remote checks come first, so a remote page is denied even on the opened origin.
        if (RemotePagePolicy.IsRemotePage(uri) || RemotePagePolicy.IsRemotePage(frameAddress)) return FrameMedia.Deny;
        // Granted only when both the page and the frame are on the opened origin.
        if (Allows(uri, opened) && Allows(frameAddress, opened)) return FrameMedia.Allow;
        // With no web host to name in the question, there is nothing to ask, so it is denied, e.g.
        // a data: frame.
        return FrameSite(uri, frameAddress, opened) == "" ? FrameMedia.Deny : FrameMedia.Ask;
    }

    /// The lower-cased host of the first http(s) address that is neither on
    /// the opened origin nor a shell address; empty when there is none.
    public static string FrameSite(string uri, string frameAddress, string opened)
    {
        // The page address is checked before the frame, so its host is named when both are
        // foreign.
        foreach (var candidate in new[] { uri, frameAddress })
        {
            if (Allows(candidate, opened) || ShellScheme.IsShellUrl(candidate)) continue;
            if (GoUrl.Parse(candidate) is { Scheme: var scheme, Host: var host and not "" }
                && scheme.ToLowerInvariant() is "http" or "https")
                return host.ToLowerInvariant();
        }
        return "";
    }

    /// The question put to the person, in their words where translated;
    /// both the default and the cancel answer are "Don't allow".
    public static MessageSpec FramePrompt(bool camera, string site,
        IReadOnlyDictionary<string, string> words)
    {
        // An empty translation falls back to the English phrase.
        string Word(string phrase) =>
            words.TryGetValue(phrase, out var translated) && translated != ""
                ? translated : phrase;
        // Index 1 is "Don't allow", so Enter and closing the dialog both refuse.
        return new MessageSpec
        {
            Type = "question",
            Title = "Talvelor",
            Message = Word(camera ? CameraPhrase : MicrophonePhrase).Replace("%@", site),
            Detail = Word(WhoAsksPhrase),
            Buttons = new List<string> { Word(AllowOncePhrase), Word(DontAllowPhrase) },
            DefaultId = 1,
            CancelId = 1,
        };
    }

    /// Whether uri is on the origin of the page this host opened.
    public static bool Allows(string uri, string url) =>
        NavigationPolicy.Origin(ShellScheme.ToShellUrl(url)) is var o
        && o != "" && string.Equals(NavigationPolicy.Origin(uri), o, System.StringComparison.OrdinalIgnoreCase);
}
