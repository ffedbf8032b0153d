using System;
using System.Collections.Generic;
using System.Linq;

namespace Talvelor.Shell.Core.Scheme;

/// <summary>
/// Status code, headers and body of a scheme response.
/// </summary>
public sealed record SchemeResponse(int Status, Dictionary<string, string> Header, byte[] Body)
{
	// A bare status whose body is its reason phrase as plain text.
	public static SchemeResponse Plain(int status) =>
		new(status, new Dictionary<string, string> { ["Content-Type"] = "text/plain; charset=utf-8" },
			System.Text.Encoding.UTF8.GetBytes(ShellScheme.ReasonPhrase(status)));

	/// <summary>
	/// The reason phrase for <see cref="Status"/>.
	/// </summary>
	public string ReasonPhrase => ShellScheme.ReasonPhrase(Status);

	/// <summary>
	/// 标头块。
	/// </summary>
	public string Headers => string.Join("\r\n", Header.Select(h => $"{h.Key}: {h.Value}"));
}
