namespace Talvelor.Shell.Core.Native;

using System;
using System.Collections.Generic;
using System.IO;
using Talvelor.Shell.Core.App;

public sealed partial class Screenshots
{
    /// Writes the image as a PNG in the screenshot folder and returns its path.
    /// The name is the kind and the time in ms, "screen-1700000000000.png"; a
    /// name already taken gets a number after it. A file that can't be
    /// written is a ShellException.
    public string Save(Pixels image, string kind)
    {
        var png = Png.Encode(image, alpha: false);
        try
        {
            Directory.CreateDirectory(this.dir);
            var stem = $"{kind}-{this.now()}";
            var path = Path.Combine(this.dir, stem + ".png");
            for (int n = 2; File.Exists(path); n++)
            {
                path = Path.Combine(this.dir, $"{stem}-{n}.png");
            }
            File.WriteAllBytes(path, png);
            this.log.Info("screenshot saved", new Dictionary<string, object?> { ["kind"] = kind, ["bytes"] = png.Length });
            return path;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            this.log.Warn("screenshot not saved", new Dictionary<string, object?> { ["kind"] = kind, ["error"] = e.Message });
            throw new ShellException("cannot save the screenshot");
        }
    }
}
