using System;
using System.Collections.Generic;
using Talvelor.Shell.Core.Windows;

namespace Talvelor.Shell.Core.Scheme;

/// <summary>
/// Origin rules for pages served through the shell's schemes: which origin a
/// page may claim for cross-origin reads, and when a served local document
/// is sandboxed.
/// </summary>
public static class OriginPolicy
{
	/// <summary>
	/// Page origin: scheme and lowercased host. Anything without both -
	/// "about:blank", "data:", malformed URLs - has no origin and yields "".
	/// </summary>
	public static string PageOrigin(string raw)
	{
		if (GoUrl.Parse(raw) is not { } url || url.Scheme == "" || url.Host == "")
		{
			return "";
		}
		return url.Scheme + "://" + url.Host.ToLowerInvariant();
	}

	/// <summary>
	/// No navigation, so none to identify: the inline window content.
	/// </summary>
	public static bool InlineDocument(string raw)
	{
		string n = raw.ToLowerInvariant();
		// The prefixes are matched case-insensitively, so "DATA:" counts as inline.
		return raw == "" || n == "about:blank" || n == "about:srcdoc" || n.StartsWith("data:", StringComparison.Ordinal) || n.StartsWith("blob:", StringComparison.Ordinal);
	}

	/// <summary>
	/// Whether the page is exactly the data: document the host opened.
	/// </summary>
	public static bool HostDataPage(string page, string opened)
	{
		// Only the prefix is case-insensitive; the full URL must match exactly.
		return page != "" && page == opened && page.StartsWith("data:", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// The origin a page may claim for reads: its origin when it has one and
	/// <paramref name="allowed"/> accepts the page, otherwise "".
	/// </summary>
	public static string ReaderOrigin(string page, Func<string, bool> allowed)
	{
		string origin = PageOrigin(page);
		// allowed is consulted only when the page has an origin.
		return origin != "" && allowed(page) ? origin : "";
	}

	/// <summary>
	/// <see cref="ReaderOrigin" />, except that the host's own opened data:
	/// page reads as "null".
	/// </summary>
	public static string FileReaderOrigin(string page, string opened, Func<string, bool> allowed) =>
		HostDataPage(page, opened) ? "null" : ReaderOrigin(page, allowed);

	/// <summary>
	/// Scriptable documents served over the <c>local</c> scheme get a
	/// sandbox Content-Security-Policy, unless they are the host's own local
	/// page.
	/// </summary>
	public static SchemeResponse SandboxLocalDocument(SchemeResponse res, string rawUrl, string opened)
	{
		if (!ShellScheme.Split(rawUrl, out var scheme, out _) || scheme != "local")
		{
			return res;
		}
		// A response without a Content-Type stays unsandboxed.
		if (!res.Header.TryGetValue("Content-Type", out var contentType) || !Scriptable(contentType))
		{
			return res;
		}
		if (Windows.NavigationPolicy.HostLocalPage(rawUrl, opened))
		{
			return res;
		}
		// This replaces any policy the response already carried.
		res.Header["Content-Security-Policy"] = "sandbox";
		return res;
	}

	private static bool Scriptable(string contentType)
	{
		// Parameters are ignored, so "Text/HTML; charset=utf-8" reads as "text/html".
		var n = contentType.Split(';', 2)[0].Trim().ToLowerInvariant();
		return (n == "text/html" || n == "application/xhtml+xml" || n == "image/svg+xml" ||
				n == "application/xml" || n == "text/xml");
	}

	/// <summary>
	/// Any existing allow-origin header is removed first, so an empty reader leaves none.
	/// </summary>
	public static SchemeResponse WithReader(SchemeResponse res, string reader)
	{
		_ = res.Header.Remove("Access-Control-Allow-Origin");
		if (reader != "")
		{
			res.Header["Access-Control-Allow-Origin"] = reader;
		}
		return res;
	}

	/// <summary>
	/// A JSON answer, uncached, allowed to the given reader origin; 404 with
	/// a "null" body when there is no reader or no body.
	/// </summary>
	public static SchemeResponse ControlAnswer(string? body, string reader)
	{
		var headers = new Dictionary<string, string> { ["Content-Type"] = "application/json", ["Cache-Control"] = "no-store" };
		if (reader == "" || body is null)
		{
			// The 404 carries no allow-origin header; its body is the JSON literal null.
			return new SchemeResponse(404, headers, "null"u8.ToArray());
		}
		headers["Access-Control-Allow-Origin"] = reader;
		return new SchemeResponse(200, headers, System.Text.Encoding.UTF8.GetBytes(body));
	}
}
