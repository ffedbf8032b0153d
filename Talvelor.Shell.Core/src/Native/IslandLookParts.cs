namespace Talvelor.Shell.Core.Native;

// The parts the island looks hold, grouped by the look that holds them.

// --- The answer. ---

/// <summary>One block of an answer: body text, or code ("code") on its own line height.</summary>
public sealed class IslandAnswerBlock
{
    public string Kind { get; set; } = "text";
    public string Text { get; set; } = "";
}

/// <summary>The language an answer is given in.</summary>
public sealed class IslandLanguageLook
{
    public string Title { get; set; } = "";
}

// --- The ask and the avatar. ---

/// <summary>One choice of an ask; several may be selected when the ask is Multiple.</summary>
public sealed class IslandAskOptionLook
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public bool Selected { get; set; }
}

public sealed class IslandAvatarTabLook
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public bool Selected { get; set; }
}

public sealed class IslandAvatarPillLook
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
}

public sealed class IslandAvatarCardLook
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
}

public sealed class IslandAvatarChipLook
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
}

// --- The agent picker. ---

/// <summary>A row is DescribedRowHeight tall when it has a description.</summary>
public sealed class IslandAgentRowLook
{
    public string Id { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public bool Selected { get; set; }
}

public sealed class IslandAgentHintLook
{
    public string Text { get; set; } = "";
}

// --- The shortcuts. ---

/// <summary>One shortcut cell, with its own menu.</summary>
public sealed class IslandCellLook
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Icon { get; set; } = "";
    public List<IslandCellMenuLook> Menu { get; set; } = [];
}

// --- The composer. ---

/// <summary>A context chip on the composer.</summary>
public sealed class IslandContextLook
{
    public string Id { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
}

/// <summary>One action row of the results list; its Id is what Selected names.</summary>
public sealed class IslandResultsListRowLook
{
    public string Id { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Title { get; set; } = "";
}

// --- The model picker. ---

/// <summary>One provider row of a section.</summary>
public sealed class IslandModelProviderLook
{
    public string Id { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Title { get; set; } = "";
    public bool Selected { get; set; }
}

/// <summary>The open provider's header: its meters, credential and manage button.</summary>
public sealed class IslandModelProviderHeaderLook
{
    public string Icon { get; set; } = "";
    public string Title { get; set; } = "";
    public List<IslandModelMeterLook> Meters { get; set; } = [];
    public IslandModelCredentialLook? Credential { get; set; }
    public IslandModelManageLook? Manage { get; set; }
}

/// <summary>One model row.</summary>
public sealed class IslandModelRowLook
{
    public string Id { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Title { get; set; } = "";
    public bool Selected { get; set; }
    public IslandModelFastMarkLook? Fast { get; set; }
}

/// <summary>The agent the picker chooses a model for.</summary>
public sealed class IslandModelsAgentLook
{
    public string Icon { get; set; } = "";
    public string Title { get; set; } = "";
}

/// <summary>One effort level of the model bar.</summary>
public sealed class IslandModelEffortLook
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public bool Selected { get; set; }
}

/// <summary>The bar's fast-service chip; it opens the fast menu.</summary>
public sealed class IslandModelFastChipLook
{
    public string Title { get; set; } = "";
    public bool On { get; set; }
}

public sealed class IslandModelFastOptionLook
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public bool Selected { get; set; }
}

// --- The permissions. ---

/// <summary>The sandbox switch of the permissions menu.</summary>
public sealed class IslandSandboxLook
{
    public bool On { get; set; }
    public bool Failed { get; set; }
    public bool Available { get; set; } = true;
    public string Description { get; set; } = "";
}

public sealed class IslandPermissionOptionLook
{
    public string Value { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>Full access: drawn in the warning tint.</summary>
    public bool Full { get; set; }
    public bool Selected { get; set; }
}
