using System.Globalization;
using System.Text.RegularExpressions;

namespace Talvelor.Shell.Core.Native;

/// <summary>
/// A vector drawing's path data, resolved to points. The renderer strokes along them itself, so a
/// sign means the same thing in every drawing that uses this path language, whichever renderer
/// draws it.
/// </summary>
public static class PopBarPath
{
    /// <summary>
    /// Paths are written in short hand: a command may repeat without its letter, and a move
    /// followed by bare points continues as lines. Tokenizing replays those in full.
    /// </summary>
    public static IReadOnlyList<PopBarFigure> Figures(string data)
    {
        // The pattern needs no separators, so "10-5" gives 10 and -5, and ".5.5" gives .5 and .5.
        var tokens = Token.Matches(data).Select(m => m.Value).ToList();
        var figures = new List<PopBarFigure>();
        var segments = new List<PopBarSegment>();
        var start = new PopBarPoint(0, 0);
        var at = new PopBarPoint(0, 0);
        var control = at;
        var command = ' ';
        var previous = ' ';
        var i = 0;

        double Next()
        {
            // A letter where a number should be, or no tokens left, means too few arguments for
            // the command.
            if (i >= tokens.Count || char.IsLetter(tokens[i][0]))
            {
                throw new FormatException("path data ends early: " + data);
            }

            // The invariant culture always reads '.' as the decimal point, whatever the machine's
            // locale.
            return double.Parse(tokens[i++], CultureInfo.InvariantCulture);
        }

        void End(bool closed)
        {
            // A figure with no segments, such as a move followed by another move, is dropped
            // rather than added empty.
            if (segments.Count > 0)
            {
                figures.Add(new PopBarFigure(start, segments.ToArray(), closed));
            }

            segments.Clear();
        }

        while (i < tokens.Count)
        {
            if (char.IsLetter(tokens[i][0]))
            {
                command = tokens[i++][0];
            }
            else
            {
                if (command == ' ')
                {
                    throw new FormatException("path data starts with a number: " + data);
                }

                // A close takes no arguments, so a number after it has no command to belong to.
                if (command is 'Z' or 'z')
                {
                    throw new FormatException("path data has a number after a close: " + data);
                }

                // After M or m a repeated pair means line: either run on L or l, which is the
                // same rule a real interpreter applies.
                if (command is 'M' or 'm')
                {
                    command = command == 'M' ? 'L' : 'l';
                }
            }

            // A lowercase command is written in steps from where the pen is.
            var relative = char.IsLower(command);
            // The pen is captured before any argument is read, so both coordinates of a relative
            // point step from the same place.
            var from = at;
            // Next runs left to right, so X is always read before Y.
            PopBarPoint Point() => relative ? new PopBarPoint(from.X + Next(), from.Y + Next()) : new PopBarPoint(Next(), Next());

            switch (char.ToUpperInvariant(command))
            {
                case 'M':
                    End(false);
                    // Setting control to the new pen means an S or T right after a move has no
                    // earlier control to reflect.
                    control = at = start = Point();
                    break;
                case 'L':
                    control = at = Point();
                    segments.Add(new PopBarLine(at));
                    break;
                case 'H':
                    control = at = new PopBarPoint(relative ? from.X + Next() : Next(), from.Y);
                    segments.Add(new PopBarLine(at));
                    break;
                case 'V':
                    control = at = new PopBarPoint(from.X, relative ? from.Y + Next() : Next());
                    segments.Add(new PopBarLine(at));
                    break;
                case 'C':
                {
                    var one = Point();
                    // The second control point is kept so that a following S can mirror it.
                    control = Point();
                    at = Point();
                    segments.Add(new PopBarCubic(one, control, at));
                    break;
                }
                case 'S':
                {
                    // The first control reflects the last one through the pen after another bent
                    // stretch, and is the pen itself otherwise.
                    var one = previous is 'C' or 'S' ? Reflect(control, from) : from;
                    control = Point();
                    at = Point();
                    segments.Add(new PopBarCubic(one, control, at));
                    break;
                }
                case 'Q':
                    control = Point();
                    at = Point();
                    segments.Add(new PopBarQuad(control, at));
                    break;
                case 'T':
                    // The reflected point becomes the stored control, so a chain of T commands
                    // keeps mirroring the one before.
                    control = previous is 'Q' or 'T' ? Reflect(control, from) : from;
                    at = Point();
                    segments.Add(new PopBarQuad(control, at));
                    break;
                case 'A':
                {
                    // A negative radius is read as its size, and either flag is set by any nonzero
                    // number.
                    var rx = Math.Abs(Next());
                    var ry = Math.Abs(Next());
                    var rotation = Next();
                    var large = Next() != 0;
                    var sweep = Next() != 0;
                    control = at = Point();
                    segments.Add(new PopBarArc(rx, ry, rotation, large, sweep, at));
                    break;
                }
                case 'Z':
                    End(true);
                    // After a close the pen returns to the figure's start, and a command without a
                    // move draws on from there.
                    control = at = start;
                    break;
                default:
                    throw new FormatException($"path command {command} isn\'t read: {data}");
            }

            // Stored in uppercase so that absolute and relative curves count alike when S or T
            // checks what came before.
            previous = char.ToUpperInvariant(command);
        }

        End(false);
        return figures;
    }

    /// <summary>
    /// Mirrors control through about, e.g. (3,4) about (5,5) gives (7,6).
    /// </summary>
    private static PopBarPoint Reflect(PopBarPoint control, PopBarPoint about) => new(2 * about.X - control.X, 2 * about.Y - control.Y);

    /// <summary>A command letter or a number; separators between them are optional.</summary>
    private static readonly Regex Token = new("[A-Za-z]|[-+]?(?:\\d+\\.?\\d*|\\.\\d+)(?:[eE][-+]?\\d+)?");
}
