/*
 * Starts the shell process and keeps it alive until an explicit exit. The constructor stores the
 * arguments and links and makes the dispatcher stop only on an explicit shutdown. OnLaunched
 * merges the control and system-menu resources, turns off text scaling for common text controls,
 * and builds a ShellApp on the current thread's dispatcher queue. If construction throws a
 * ShellException, or if Start returns false, ExitCode becomes 1 and the app exits. XAML type
 * metadata lookups are forwarded to the stock controls provider.
 */
using System;
using System.Collections.Generic;
using Talvelor.Shell.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace Talvelor.Shell;

// the shell process lifecycle
public sealed class App : Application, IXamlMetadataProvider
{
    private readonly string[] args;
    private readonly List<string> links;
    private readonly XamlControlsXamlMetaDataProvider controls = new();

    // the shell, or null until it is created
    internal static ShellApp? Shell { get; private set; }

    // 0 after a normal stop; 1 when the app or a window could not start
    public static int ExitCode { get; private set; }

    public App(string[] args, List<string> links)
    {
        this.args = args; this.links = links;
        // With OnExplicitShutdown, closing the last window does not stop the dispatcher, so the
        // process runs until Exit is called.
        DispatcherShutdownMode = DispatcherShutdownMode.OnExplicitShutdown;
    }

    protected override void OnLaunched(LaunchActivatedEventArgs e)
    {
        // These merges run before FixTextSize, so Unscaled's style lookup happens with the control
        // resources already in place.
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        Resources.MergedDictionaries.Add(Talvelor.Shell.IslandView.SystemMenuInks());
        FixTextSize();
        ShellApp shell;
        try { shell = new ShellApp(DispatcherQueue.GetForCurrentThread(), args); }
        catch (Core.App.ShellException ex)
        {
            new TagLog(TagLog.Dir()).Error("cannot create the application window", new() { ["error"] = ex.Message });
            ExitCode = 1; Exit(); return;
        }
        // Shell is assigned only after construction succeeds, so it stays null on the failure
        // path, and it is set before Start runs.
        Shell = shell;
        if (!shell.Start(links)) { ExitCode = 1; Exit(); }
    }

    // draw all text at its point size, ignoring the system text scale
    void FixTextSize()
    {
        // TextBlock is not a Control, so it needs its own IsTextScaleFactorEnabled property; the
        // other types share Control's property.
        Resources[typeof(TextBlock)] = Unscaled(typeof(TextBlock), TextBlock.IsTextScaleFactorEnabledProperty);
        foreach (var type in new[] { typeof(TextBox), typeof(Button), typeof(ToggleSwitch),
            typeof(ToolTip), typeof(MenuFlyoutItem), typeof(ToggleMenuFlyoutItem), typeof(ListViewItem) })
            Resources[type] = Unscaled(type, Control.IsTextScaleFactorEnabledProperty);
    }

    Style Unscaled(Type type, DependencyProperty property)
    {
        var unscaled = new Style(type);
        // Basing the new style on any existing implicit style keeps its setters; when none is
        // found, the style carries only the scaling setter.
        if (Resources.TryGetValue(type, out var resource) && resource is Style style) unscaled.BasedOn = style;
        unscaled.Setters.Add(new Setter(property, false));
        return unscaled;
    }

    public IXamlType GetXamlType(Type type) => controls.GetXamlType(type);
    public IXamlType GetXamlType(string fullName) => controls.GetXamlType(fullName);
    public XmlnsDefinition[] GetXmlnsDefinitions() => controls.GetXmlnsDefinitions();
}
