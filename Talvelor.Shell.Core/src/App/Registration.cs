namespace Talvelor.Shell.Core.App;



/// <summary>Pure logic of the Windows hooks: what to write where, and whether it's current. The


/// Windows.UI.Notifications call that registers the toast activator stays in the app (meaningless
/// on other OSes) — so does the registry write itself, which takes a RegistryKey.</summary>


public static class Registration {

    /// <summary>The per-user protocol class.</summary>


    public const string SchemeKey = @"Software\Classes\talvelor";



    /// <summary>The URL-scheme open verb's command.</summary>


    public const string CommandKey = SchemeKey + @"\shell\open\command";



    /// <summary>The login-launch key; HKCU.</summary>


    public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";



    /// <summary>The value name under that key.</summary>


    public const string RunValue = "Talvelor";



    /// <summary>The per-user AUMID subtree the app writes: HKCU\Software\Classes\AppUserModelId\{AUMID}, IconUri + CustomActivator.</summary>


    public const string AppIdKey = @"Software\Classes\AppUserModelId\com.alroria.talvelor";



    /// <summary>`quoted(exe) "%1"`.</summary>


    public static string SchemeCommand(string exe) => "\"" + exe + "\" \"%1\"";



    /// <summary>The scheme class's mutable value(s): key + name + data.</summary>


    public static IReadOnlyList<(string Key, string Name, string Data)> SchemeValues(string exe) => [

        (SchemeKey, "",             "URL:" + RunValue),

        (SchemeKey, "URL Protocol", ""),

        (SchemeKey + @"\DefaultIcon", "", "\"" + exe + "\",0"),

        (CommandKey, "", SchemeCommand(exe)),

    ];



    /// <summary>Registration is current when the command already points at this executable — a
    /// moved install or a changed default rewrites it (quoted-exe equality, ordinal-ignore-case).</summary>


    public static bool SchemeCurrent(string? registered, string exe)

        => registered is not null && registered.Equals(SchemeCommand(exe), StringComparison.OrdinalIgnoreCase);



    /// <summary>The AUMID subtree's values: display name, icon (a file:// URI), and the COM class
    /// Windows starts to deliver a button press.</summary>


    public static IReadOnlyList<(string Name, string Data)> AppIdValues(string? icon) =>

        icon is null
            ? [("DisplayName", RunValue), ("CustomActivator", ToastActivator)]
            : [("DisplayName", RunValue), ("IconUri", icon), ("CustomActivator", ToastActivator)];



    /// <summary>The command Windows starts when a toast's button is pressed.</summary>


    public static string ToastServerCommand(string exe) => "\"" + exe + "\" -ToastActivated";



    /// <summary>The Run value: this exe, quoted, with --launched-at-login appended.</summary>


    public static string RunCommand(string exe) => "\"" + exe + "\" --launched-at-login";



    /// <summary>
    /// Whether this launch came from the login Run value.
    /// </summary>
    public static bool LaunchedAtLogin(IEnumerable<string> args) => args.Contains("--launched-at-login");



    /// <summary>
    /// Braced, uppercased GUID text. ToString("B") gives the braces and ToUpperInvariant fixes the
    /// case, so the CustomActivator value and the CLSID key path use the same spelling. Static
    /// readonly fields are initialized in textual order, and ToastServerKey below reads this one.
    /// Moving this declaration beneath ToastServerKey would build that path from a null value,
    /// giving a key with an empty CLSID segment. AppIdValues reads this field only when called, so
    /// it does not depend on declaration order.
    /// </summary>
    public static readonly string ToastActivator = ShellIds.ToastActivator.ToString("B").ToUpperInvariant();



    /// <summary>The toast-activator server's registration root — rewritten on every launch, because the value names this executable.</summary>


    public static readonly string ToastServerKey = $@"Software\Classes\CLSID\{ToastActivator}\LocalServer32";
}
