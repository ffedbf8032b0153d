using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Talvelor.Shell.Core.Native;

namespace Talvelor.Shell;

// The icon of the .exe of a running meeting app.
internal static class MeetingAppIcon
{
	// Zoom keeps its meeting UI in CptHost, and the installed teams client runs as ms-teams, so
	// the window's own .exe is not always the app's front door.
	private static readonly Dictionary<string, string[]> Processes = new(StringComparer.Ordinal)
	{
		["zoom"] = ["Zoom", "CptHost"], ["teams"] = ["ms-teams", "Teams"], ["wechat"] = ["Weixin", "WeChat"],
	};

	/// <summary>
	/// Empty when the app is unknown or no listed process yields an icon; earlier names in the list
	/// win.
	/// </summary>
	public static string Read(string app, IDefaultApps icons)
	{
		if (!Processes.TryGetValue(app, out string[]? names)) return "";
		foreach (string name in names)
			foreach (Process process in Process.GetProcessesByName(name))
				using (process)
					if (Image((uint)process.Id) is { Length: > 0 } image && icons.IconForFile(image) is { Length: > 0 } icon) return icon;
		return "";
	}

	[DllImport("kernel32.dll", EntryPoint = "OpenProcess", SetLastError = true)]
	private static extern nint OpenProcess(uint access, bool inherit, uint pid);

	[DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
	private static extern bool CloseHandle(nint handle);

	[DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode)]
	private static extern bool QueryFullProcessImageNameW(nint process, uint flags, StringBuilder name, ref uint size);

	private const uint ProcessQueryLimitedInformation = 0x1000;

	private static string Image(uint pid)
	{
		// Limited query access suffices for the image path and is granted on more processes than
		// full query access.
		nint process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
		// Zero means the process has exited or access was refused.
		if (process == 0) return "";
		try
		{
			StringBuilder name = new(1024);
			uint size = (uint)name.Capacity;
			// On success, size holds the number of characters written, excluding the terminator.
			return QueryFullProcessImageNameW(process, 0, name, ref size) ? name.ToString(0, (int)size) : "";
		}
		finally { CloseHandle(process); }
	}
}
