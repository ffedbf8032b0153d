using System.Text.Json;
using Talvelor.Shell.Core.Native;
using Xunit;

namespace Talvelor.Shell.Core.Tests.Jobs;

// the pop bar, snippet keywords, the smart bar and the inline bar
public sealed class BarJobsTests
{
    private static string Str(JsonElement e, string name) => e.GetProperty(name).GetString()!;

    // watching selections, showing the bar by them, reading, the site, the menu, focus, hiding
    [Fact]
    public void PopBar_WatchShowReadSiteMenuFocusHide()
    {
        var pop = new FakePopBar
        {
            SelectionGives = new PopBarSelection("hello", "Notes", 10, 20, Editable: true),
            SiteGives = "https://example.com/a",
            MenuGives = "copy",
        };
        using var h = new ShellHarness(new RecordingPlatform { PopBar = pop });

        h.Send("""{"op":"popbar.watch","on":true}""");
        pop.Output!(new PopBarGesture("select", 500, 300, 400, 300, 0, true));
        pop.Output!(new PopBarDismiss("escape"));
        var gesture = Assert.Single(h.Events("popbar.gesture"));
        Assert.Equal(("select", 500, 400, true), (Str(gesture, "kind"), gesture.GetProperty("x").GetInt32(),
            gesture.GetProperty("startX").GetInt32(), gesture.GetProperty("text").GetBoolean()));
        Assert.Equal("escape", Str(Assert.Single(h.Events("popbar.dismiss")), "reason"));

        // a 200×40 bar over a one-line selection: 100 left of the pointer, a gap above it
        h.Send("""{"op":"popbar.show","window":"pop","mode":"selection","x":500,"y":300,"startX":400,"startY":300,"width":200,"height":40}""");
        var frame = new PopBarRect(400, 238, 600, 278);
        Assert.Equal(["pop", frame], pop.Last("Show"));
        Assert.Equal([frame], pop.Last("Bar"));

        h.Send("""{"op":"popbar.read","id":1,"copy":false}""",
            """{"op":"popbar.site","id":2}""",
            """{"op":"popbar.menu","id":3,"window":"pop","items":[{"label":"Copy","action":"copy"}]}""",
            """{"op":"popbar.focus","window":"pop","on":true}""",
            """{"op":"popbar.hide","window":"pop"}""");

        var read = h.Value(1);
        Assert.Equal(("hello", "accessibility", "Notes"), (Str(read, "text"), Str(read, "via"), Str(read, "app")));
        Assert.Equal("https://example.com/a", Str(h.Value(2), "address"));
        Assert.Equal("copy", h.Value(3).GetString());
        Assert.Equal("Copy", Assert.Single((IReadOnlyList<AvatarMenuItem>)pop.Last("Menu")[1]!).Label);
        Assert.Equal(["pop", true], pop.Last("Focus"));
        Assert.Equal(["pop"], pop.Last("Hide"));
        Assert.Equal([null], pop.Last("Bar"));   // the host no longer skips a bar that is gone
    }

    // numbers after a close have no command; the parse once looped on them for good
    [Fact]
    public void PopBarPath_RefusesNumbersAfterAClose()
    {
        var parse = Task.Run(() => PopBarPath.Figures("M0 0 L4 0 L4 4 Z 1 1"));
        var failed = Assert.Throws<AggregateException>(() => parse.Wait(TimeSpan.FromSeconds(5)));
        Assert.IsType<FormatException>(failed.InnerException);
    }

    // the keywords watched, a typed keyword reported, then expanded once
    [Fact]
    public void Snippets_WatchReportsKeywordsAndExpandReplacesThem()
    {
        var snippets = new FakeSnippets();
        using var h = new ShellHarness(new RecordingPlatform { SnippetKeywords = snippets });

        h.Send("""{"op":"snippets.watch","keywords":[";sig",";addr"]}""");
        Assert.Equal([";sig", ";addr"], (IReadOnlyList<string>)snippets.Last("Watch")[0]!);
        snippets.Output!(new SnippetKeywordOutput(new SnippetKeywordMatch(";sig", 5, 77)));
        snippets.Output!(new SnippetKeywordOutput(null, Refresh: true));
        var keyword = Assert.Single(h.Events("snippets.keyword"));
        Assert.Equal((";sig", 5L), (Str(keyword, "keyword"), keyword.GetProperty("serial").GetInt64()));
        Assert.Single(h.Events("snippets.refresh"));

        h.Send("""{"op":"snippets.expand","id":1,"serial":5,"text":"Best, Ann","cursorFromEnd":2}""",
            """{"op":"snippets.expand","id":2,"serial":5,"text":"Best, Ann"}""");
        Assert.True(h.Value(1).GetBoolean());
        Assert.Equal([(nint)77, 4, "Best, Ann", 2], snippets.Last("Replace"));   // the 4 keyword characters erased
        Assert.False(h.Value(2).GetBoolean());                                   // one expansion a match
        Assert.Equal(1, snippets.Count("Replace"));
    }

    // showing the bar asks for its rows, the rows are drawn, a menu answers, hiding
    [Fact]
    public void SmartBar_ShowQueriesResultsMenuHide()
    {
        var bar = new FakeSmartBar { MenuGives = "pin" };
        using var h = new ShellHarness(new RecordingPlatform { SmartBar = bar });

        h.Send("""{"op":"smartbar.show","window":"bar"}""");
        Assert.Equal(["bar", true], bar.Last("Show").Where((_, i) => i is 0 or 2));   // a full bar takes the keyboard
        Assert.Equal("shown", Str(Assert.Single(h.Events("smartbar.action")), "action"));
        var query = Assert.Single(h.Events("smartbar.query"));   // the empty field's recommended rows
        Assert.Equal(("bar", ""), (Str(query, "window"), Str(query, "text")));

        h.Send($$"""{"op":"smartbar.results","window":"bar","serial":{{query.GetProperty("serial").GetInt64()}},"rows":[{"id":"r1","title":"Notes"}]}""");
        Assert.Equal("Notes", Assert.Single(bar.Looks("bar")[^1].Rows).Title);

        h.Send("""{"op":"smartbar.menu","id":1,"window":"bar","items":[{"label":"Pin","action":"pin"}],"left":10,"bottom":20}""");
        Assert.Equal("pin", Str(h.Value(1), "action"));
        Assert.Equal([10.0, 20.0], bar.Last("Menu").Skip(2).Take(2));

        h.Send("""{"op":"smartbar.hide","window":"bar"}""");
        Assert.Equal(["bar"], bar.Last("Hide"));
        Assert.Equal("hidden", Str(h.Events("smartbar.action")[^1], "action"));
    }

    // the inline bar shown, its sign-in capsule, hidden; a window with no name is ignored
    [Fact]
    public void Inline_ShowSignInHide()
    {
        using var h = new ShellHarness();

        h.Send("""{"op":"inline.show","window":"w1","title":"Writing","icon":"pen","turnOff":"Turn off","off":"Off","cancel":"Cancel"}""",
            """{"op":"inline.signIn","window":"w1","anchor":"pill","signIn":{"phase":"gate","email":"a@b.c"},"words":{"Sign in":"Anmelden"}}""",
            """{"op":"inline.hide","window":"w1"}""",
            """{"op":"inline.hide","window":""}""");

        var shown = (InlineBarShowOp)h.Platform.Last("InlineShow")[0]!;
        Assert.Equal(("w1", "Writing", "Turn off", "Cancel"), (shown.Window, shown.Title, shown.TurnOff, shown.Cancel));
        var signIn = (InlineSignInOp)h.Platform.Last("InlineSignIn")[0]!;
        Assert.Equal(("pill", "gate", "Anmelden"), (signIn.Anchor, signIn.SignIn!.Phase, signIn.Words["Sign in"]));
        Assert.Equal(["w1"], Assert.Single(h.Platform.Calls, c => c.Name == "InlineHide").Args);
    }
}
