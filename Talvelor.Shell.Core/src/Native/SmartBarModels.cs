/*
 * Data models for the smart bar, with no logic of their own: an indicator, a mini app with its
 * search, filter and status, the intro, preview rows, an alert, account and sign-in state, and an
 * options page. Each string property starts as an empty string and each list as a new empty list,
 * so only the nullable nested members (Status, Search, Filter) are null until set. A mini app
 * holds its search, the search holds its filter, and the filter holds its items.
 */
using System.Collections.Generic;
using Talvelor.Shell.Core.Windows;

namespace Talvelor.Shell.Core.Native
{
    /// <summary>
    /// Text and Icon both start empty, so a new indicator carries no text and no icon.
    /// </summary>
    public sealed class SmartBarIndicator
    {
        public string Text { get; set; } = "";
        public string Icon { get; set; } = "";
    }

    /// <summary>The actions shown for a row, with the selected one and the filter.</summary>
    public sealed record SmartBarRowActions(string Row, IReadOnlyList<SmartBarRowAction> Actions, int Selected, string Filter);

    /// <summary>
    /// Actions is a mutable List, unlike the read-only list on SmartBarRowActions; Status and
    /// Search stay null when not given.
    /// </summary>
    public sealed class SmartBarMiniApp
    {
        public bool Off { get; set; }
        public string Title { get; set; } = "";
        public string Icon { get; set; } = "";
        public string Plugin { get; set; } = "";
        public string Subtitle { get; set; } = "";
        public bool Loading { get; set; }
        public SmartBarMiniAppStatus? Status { get; set; }
        public bool CanGoBack { get; set; }
        public bool Primary { get; set; }
        public List<SmartBarRowAction> Actions { get; set; } = new();
        public SmartBarMiniAppSearch? Search { get; set; }
    }

    /// <summary>
    /// Filter is nullable, so a search can exist without a filter.
    /// </summary>
    public sealed class SmartBarMiniAppSearch
    {
        public string Placeholder { get; set; } = "";
        public SmartBarMiniAppFilter? Filter { get; set; }
        public bool PageHasKeys { get; set; }
    }

    /// <summary>
    /// Value is a plain string, kept apart from Items; nothing here checks that it matches any
    /// item's Value.
    /// </summary>
    public sealed class SmartBarMiniAppFilter
    {
        public string Tooltip { get; set; } = "";
        public string Value { get; set; } = "";
        public List<SmartBarMiniAppFilterItem> Items { get; set; } = new();
    }

    public sealed class SmartBarMiniAppFilterItem
    {
        public string Title { get; set; } = "";
        public string Value { get; set; } = "";
    }

    public sealed class SmartBarMiniAppStatus
    {
        public string Style { get; set; } = "";
        public string Title { get; set; } = "";
    }

    /// <summary>The intro's title and description, and whether it was typed.</summary>
    public sealed record SmartBarIntro(string Title, string Description, bool Typed);

    /// <summary>
    /// One field and value pair, both empty by default.
    /// </summary>
    public sealed class SmartBarPreviewRow
    {
        public string Field { get; set; } = "";
        public string Value { get; set; } = "";
    }

    public sealed class SmartBarAlert
    {
        public string Title { get; set; } = "";
        public string Message { get; set; } = "";
        public string Confirm { get; set; } = "";
        public string Cancel { get; set; } = "";
    }

    public sealed class SmartBarAccount
    {
        public bool SignedOut { get; set; }
        public bool Expired { get; set; }
        public string Email { get; set; } = "";
    }

    public sealed class SmartBarSignIn
    {
        public string Phase { get; set; } = "";
        public string Email { get; set; } = "";
        public string Request { get; set; } = "";
        public bool Expired { get; set; }
        public bool Sending { get; set; }
        public bool Holds { get; set; }
    }

    /// <summary>
    /// Fields starts as an empty list and Error as an empty string.
    /// </summary>
    public sealed class SmartBarOptions
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Icon { get; set; } = "";
        public bool Loading { get; set; }
        public string Error { get; set; } = "";
        public bool Starting { get; set; }
        public List<SmartBarOptionsField> Fields { get; set; } = new();
    }
}
