namespace Talvelor.Shell.Core;

/// <summary>
/// One native message dialog: type, title, message, detail and buttons,
/// with the default and cancel button indexes.
/// </summary>
public sealed class MessageSpec
{
    // info, warning, error, question.
    public string Type { get; set; } = "";

    public string Title { get; set; } = "";

    public string Message { get; set; } = "";

    public string Detail { get; set; } = "";

    public List<string> Buttons { get; set; } = [];

    public int DefaultId { get; set; }

    public int CancelId { get; set; }
}

public sealed class FormSpec
{
    public string Title { get; set; } = "";

    public string Message { get; set; } = "";

    public string Detail { get; set; } = "";

    public List<string> Choices { get; set; } = [];

    // Text inputs; Value may pre-fill one.
    public List<FormField> Fields { get; set; } = [];

    public List<string> Buttons { get; set; } = [];

    public int DefaultId { get; set; }

    public int CancelId { get; set; }
}

public sealed class FormField
{
    public string Label { get; set; } = "";

    public string Value { get; set; }

    public string Placeholder { get; set; } = "";
}

/// <summary>
/// Answer to a native dialog: the clicked button, the picked choice and any field values.
/// </summary>
public sealed record FormAnswer(int Button, int Choice, List<string>? Values);
