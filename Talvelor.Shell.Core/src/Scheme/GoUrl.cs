using System;
using System.Collections.Generic;
using System.Text;

namespace Talvelor.Shell.Core.Scheme;

/// <summary>
/// Information about a URL.
///
/// A URL roughly has the form
/// <code>SCHEME://HOST/PATH#FRAGMENT</code>
/// </summary>
public sealed record GoUrl(string Scheme, string Host, string Path, string Opaque, string RawQuery)
{
	/// <summary>
	/// The host without its port; for a bracketed IPv6 literal, the address
	/// inside the brackets.
	/// </summary>
	public string Hostname
	{
		// Examples: "[::1]:8080" gives "::1", "nas:445" gives "nas", and an unclosed "[::1" gives
		// "::1".
		get
		{
			if (Host.StartsWith('['))
			{
				int close = Host.IndexOf(']');
				if (close >= 0)
				{
					return Host.Substring(1, close - 1);
				}
				return Host[1..];
			}
			int colon = Host.LastIndexOf(':');
			if (colon >= 0)
			{
				return Host[..colon];
			}
			return Host;
		}
	}

	/// <summary>
	/// Parses a URL reference into scheme, host, unescaped path, opaque part
	/// (set when a scheme is not followed by <c>/</c>) and raw query. The
	/// fragment is dropped. Returns <c>null</c> when the reference is not
	/// a valid URL.
	/// </summary>
	public static GoUrl? Parse(string raw)
	{
		// Control characters (and DEL) anywhere in the reference are rejected.
		foreach (char c in raw)
		{
			if (c < ' ' || c == '\x7f')
			{
				return null;
			}
		}
		// The fragment is cut off first.
		string path = raw;
		int h = path.IndexOf('#');
		if (h >= 0)
		{
			path = path[..h];
		}
		string scheme = "";
		for (int i = 0; i < path.Length; i++)
		{
			char c = path[i];
			bool alpha = char.IsAsciiLetter(c);
			// Only a letter can start a scheme; digits, '+', '-' and '.' may follow. So "1x:y" has
			// no scheme, while "C:\x" gives scheme "c".
			if (!alpha && !(i > 0 && (char.IsAsciiDigit(c) || c is '+' or '-' or '.')))
			{
				if (c == ':')
				{
					// A reference may not start with the colon.
					if (i == 0)
					{
						return null;
					}
					scheme = path[..i].ToLowerInvariant();
					path = path[(i + 1)..];
					break;
				}
				// The first non-scheme character is no colon: no scheme.
				break;
			}
		}
		string rawQuery = "";
		int q = path.IndexOf('?');
		if (q >= 0)
		{
			rawQuery = path[(q + 1)..];
			path = path[..q];
		}
		if (scheme != "" && !path.StartsWith('/'))
		{
			// Scheme-qualified and not rooted: the rest is opaque.
			return new GoUrl(scheme, "", "", path, rawQuery);
		}
		string host = "";
		if (path.StartsWith("//"))
		{
			// Without a scheme, three slashes mean no authority at all.
			if (scheme != "" || !path.StartsWith("///"))
			{
				var rest = path[2..];
				int j = rest.IndexOf('/');
				// With no slash after the authority, the path is empty.
				path = j >= 0 ? rest[j..] : "";
				string authority = j >= 0 ? rest[..j] : rest;
				int at = authority.LastIndexOf('@');
				// Userinfo is discarded. The last '@' separates it, so "a@b@h" yields host "h".
				host = at >= 0 ? authority[(at + 1)..] : authority;
				if (!ValidPort(host))
				{
					// A ':' in the host must be followed by decimal digits
					// only. An empty host stays valid.
					return null;
				}
			}
		}
		var unescaped = Unescape(path);
		return unescaped is null ? null : new GoUrl(scheme, host, unescaped, "", rawQuery);
	}

	/// <summary>
	/// Port check on a raw host: after the first ':' (past a closing bracket,
	/// if the host starts with one), only plain decimal digits.
	/// </summary>
	private static bool ValidPort(string host)
	{
		// A bracket that closes makes everything through it part of the
		// address; an unclosed one is invalid.
		int start = host.StartsWith('[') ? host.IndexOf(']') : 0;
		if (start < 0)
		{
			return false;
		}
		int c = host.IndexOf(':', start);
		if (c < 0)
		{
			return true;
		}
		for (int i = c + 1; i < host.Length; i++)
		{
			if (!char.IsAsciiDigit(host[i]))
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Decodes %XX escapes as UTF-8. <c>null</c> for a dangling or malformed
	/// escape.
	/// </summary>
	public static string? Unescape(string s)
	{
		if (!s.Contains('%'))
		{
			return s;
		}
		var bytes = new List<byte>(s.Length);
		for (int i = 0; i < s.Length; i++)
		{
			char c = s[i];
			if (c == '%')
			{
				// A "%4" at the end or a "%zz" rejects the whole string.
				if (i + 2 >= s.Length || !char.IsAsciiHexDigit(s[i + 1]) || !char.IsAsciiHexDigit(s[i + 2]))
				{
					return null;
				}
				bytes.Add(Convert.ToByte(s.Substring(i + 1, 2), 16));
				i += 2;
			}
			else
			{
				// A UTF-16 surrogate pair is encoded together as one character.
				int n = char.IsHighSurrogate(c) && i + 1 < s.Length ? 2 : 1;
				bytes.AddRange(System.Text.Encoding.UTF8.GetBytes(s[i..(i + n)]));
				i += n - 1;
			}
		}
		// Bytes that are not valid UTF-8 become U+FFFD rather than failing.
		return System.Text.Encoding.UTF8.GetString(bytes.ToArray());
	}
}
