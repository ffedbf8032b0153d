namespace Talvelor.Shell.Core.Native;

/// <summary>
/// The whole island view, as one push paints it. Each part stays null while the island does not
/// show it; the native window paints what is there.
/// </summary>
public sealed class IslandLook
{
    public IslandPillLook? Pill { get; set; }
    public List<IslandButtonLook> Buttons { get; set; } = [];
    public IslandFieldLook? Field { get; set; }
    public IslandShortcutsLook? Shortcuts { get; set; }
    public IslandAnswerLook? Answer { get; set; }
    public IslandAskLook? Ask { get; set; }
    public IslandAvatarLook? Avatar { get; set; }
    public IslandCaptureLook? Capture { get; set; }
    public IslandDownloadLook? Download { get; set; }
    public IslandSaveLook? Save { get; set; }
    public IslandVoiceLook? Voice { get; set; }
    public IslandVoiceReplyLook? VoiceReply { get; set; }
    public IslandAgentPickerLook? AgentPicker { get; set; }
    public IslandModelsLook? Models { get; set; }
    public IslandPermissionsLook? Permissions { get; set; }
}

/// <summary>A size in DIPs.</summary>
public sealed class IslandSizeLook
{
    public double Width { get; set; }
    public double Height { get; set; }
}
