namespace Talvelor.Shell.Core.Native
{
    /// <summary>
    /// One physical rendering of the shared bar.
    /// </summary>
    public sealed record SmartBarLook(
        string Mode,
        bool Toolbar,
        bool Web,
        bool Input,             // the bare input is on screen
        bool List,              // menu rows are on screen
        string Placeholder,
        bool Running,           // a progress cap rides the bar's top edge
        SmartBarCommand Command,
        System.Collections.Generic.IReadOnlyList<SmartBarRow> Rows,
        int Selected,           // the `❯` rail's row, -1 off the list
        bool Pinned,
        string Hint,
        System.Collections.Generic.IReadOnlyList<SmartBarContext> Contexts,
        SmartBarPrompts? Prompts = null,
        string EmptyView = "",
        string Trigger = "",
        string Title = "",
        SmartBarActions? Actions = null,
        string Tasks = "",
        SmartBarCalculator? Calculator = null,
        System.Collections.Generic.IReadOnlyList<SmartBarSuggestion>? Suggestions = null,
        int Suggested = -1,     // when >= 0, the drawn menu is transient AI/history suggestions
        int SuggestionsSerial = 0,
        string Picker = "",
        SmartBarPreview? Preview = null,
        SmartBarSidePanel? SidePanel = null,
        SmartBarOptions? Options = null,
        string OptionFocus = "",
        bool Footer = false,
        string ActionsKey = "",
        SmartBarRowActions? RowActions = null,
        bool Tall = false,
        bool Quitting = false,
        bool Digits = false,
        bool Send = false,
        bool SendToAi = false,
        bool Small = false,
        string Note = "",
        System.Collections.Generic.IReadOnlyList<SmartBarRowAction>? Results = null,
        string ResultsKey = "",
        SmartBarHelp? Help = null,
        SmartBarIntro? Intro = null,
        SmartBarMiniApp? MiniApp = null,
        string MiniAppText = "",
        string Update = "",
        SmartBarIndicator? Indicator = null,
        SmartBarCommand? Agent = null,
        SmartBarCommand? ChatCommand = null,
        SmartBarAlert? Alert = null,
        SmartBarSelect? Select = null,
        int SelectIndex = -1,
        SmartBarSignIn? SignIn = null,
        System.Collections.Generic.IReadOnlyDictionary<string, string>? Words = null,
        string ClearKey = "",
        bool? InlineMode = null,
        SmartBarModelPanel? ModelPanel = null);
}
