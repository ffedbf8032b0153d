namespace Talvelor.Shell.Core.Scheme;

public static class OriginPolicy
{
    public static string PageOrigin(string raw)
    {
        var u = GoUrl.Parse(raw);
        return u != null && u.Scheme != "" && u.Host != "" ? u.Scheme + "://" + u.Host.ToLowerInvariant() : "";
    }

    public static bool InlineDocument(string raw)
    {
        var l = raw.ToLowerInvariant();
        return raw == "" || l == "about:blank" || l == "about:srcdoc" ||
               l.StartsWith("data:", StringComparison.Ordinal) || l.StartsWith("blob:", StringComparison.Ordinal);
    }

    public static bool HostDataPage(string page, string opened) =>
        page != "" && page == opened && page.StartsWith("data:", StringComparison.OrdinalIgnoreCase);

    public static string ReaderOrigin(string page, Func<string, bool> allowed)
    {
        var o = PageOrigin(page);
        return o != "" && allowed(page) ? o : "";
    }

    public static string FileReaderOrigin(string page, string opened, Func<string, bool> allowed) =>
        HostDataPage(page, opened) ? "null" : ReaderOrigin(page, allowed);

    public static SchemeResponse WithReader(SchemeResponse res, string reader)
    {
        res.Header.Remove("Access-Control-Allow-Origin");
        if (reader != "") res.Header["Access-Control-Allow-Origin"] = reader;
        return res;
    }

    public static SchemeResponse ControlAnswer(string body, string reader)
    {
        var header = new Dictionary<string, string>
        {
            ["Content-Type"] = "application/json",
            ["Cache-Control"] = "no-store",
        };
        // No reader or a null body both answer 404 with the JSON literal null and no allow-origin
        // header.
        if (reader == "" || body == null) return new SchemeResponse(404, header, "null"u8.ToArray());
        header["Access-Control-Allow-Origin"] = reader;
        return new SchemeResponse(200, header, System.Text.Encoding.UTF8.GetBytes(body));
    }
}
