/*
 * Parses SVG path data into a list of PathOp values in absolute coordinates, and formats such a
 * list back into a compact string. Parse drives a Reader cursor that consumes separators, numbers
 * and arc flags, and it tracks the current point, the subpath start and the last control points so
 * that relative and smooth commands can be resolved. H and V become L, and S, Q and T become cubic
 * C ops; Quad and Arc supply the converted curves. Format writes each op's kind followed by its
 * parameters, rounded to two decimals.
 */
using System.Globalization;
using System.Text;

namespace Allelin;

/// <summary>
/// Parser for SVG path data (the <c>d</c> attribute): absolute and relative M, L, H, V, C, S, Q, T, A and Z commands.
/// </summary>
internal static class SvgPath
{
    /// <summary>
    /// Only M, L, C and Z kinds are ever emitted. An empty or all-separator string yields an empty
    /// list, and a leading number, an unknown letter or a malformed number or flag throws
    /// FormatException.
    /// </summary>
    public static List<PathOp> Parse(string d)
    {
        List<PathOp> ops = new();
        Reader r = new(d);
        double cx = 0, cy = 0;    // current absolute position
        double subX = 0, subY = 0; // start of the current subpath
        double prevCubX = 0, prevCubY = 0; // last cubic control point (for S)
        double prevQuadX = 0, prevQuadY = 0; // last quadratic control point (for T)
        char prevCommand = ' ';
        char command = ' ';
        while (true)
        {
            r.SkipSeparators();
            if (r.AtEnd) break;
            // When a number appears where a letter could stand, the previous command repeats with
            // a new set of arguments.
            if (char.IsLetter(r.Peek)) command = r.Next();
            else if (command == ' ') throw new FormatException("Path data must start with a command.");
            else if (command == 'M') command = 'L';   // extra pairs after M are line-tos
            else if (command == 'm') command = 'l';

            bool rel = char.IsLower(command);
            // For lowercase commands the origin is the current point, so at (10,5) the input "l 3
            // 4" yields L 13 9. Arc radii and rotation are read without this offset.
            double ox = rel ? cx : 0, oy = rel ? cy : 0;
            switch (char.ToUpperInvariant(command))
            {
                case 'M':
                    cx = ox + r.Number(); cy = oy + r.Number();
                    // Records where the subpath begins, so that a later Z can return the current
                    // point here.
                    subX = cx; subY = cy;
                    ops.Add(new PathOp('M', cx, cy));
                    break;
                case 'L':
                    cx = ox + r.Number(); cy = oy + r.Number();
                    ops.Add(new PathOp('L', cx, cy));
                    break;
                case 'H':
                    cx = ox + r.Number();
                    ops.Add(new PathOp('L', cx, cy));
                    break;
                case 'V':
                    cy = oy + r.Number();
                    ops.Add(new PathOp('L', cx, cy));
                    break;
                case 'C':
                {
                    double x1 = ox + r.Number(), y1 = oy + r.Number();
                    double x2 = ox + r.Number(), y2 = oy + r.Number();
                    cx = ox + r.Number(); cy = oy + r.Number();
                    ops.Add(new PathOp('C', x1, y1, x2, y2, cx, cy));
                    // Keeps the second control point so that a following S can reflect it.
                    prevCubX = x2; prevCubY = y2;
                    break;
                }
                case 'S':
                {
                    // The reflection applies only when the preceding command was C or S. For
                    // example, a previous x2 of 4 with cx of 10 gives x1 = 16; otherwise the first
                    // control point is the current point.
                    bool afterC = char.ToUpperInvariant(prevCommand) is 'C' or 'S';
                    double x1 = afterC ? 2 * cx - prevCubX : cx;
                    double y1 = afterC ? 2 * cy - prevCubY : cy;
                    double x2 = ox + r.Number(), y2 = oy + r.Number();
                    cx = ox + r.Number(); cy = oy + r.Number();
                    ops.Add(new PathOp('C', x1, y1, x2, y2, cx, cy));
                    prevCubX = x2; prevCubY = y2;
                    break;
                }
                case 'Q':
                {
                    double qx = ox + r.Number(), qy = oy + r.Number();
                    double x = ox + r.Number(), y = oy + r.Number();
                    // Quad receives the old current point before cx and cy are updated, so the
                    // order of these two lines matters.
                    ops.Add(Quad(cx, cy, qx, qy, x, y));
                    cx = x; cy = y; prevQuadX = qx; prevQuadY = qy;
                    break;
                }
                case 'T':
                {
                    bool afterQ = char.ToUpperInvariant(prevCommand) is 'Q' or 'T';
                    // Stores the reflected control point as prevQuad, so a chain of T commands
                    // keeps reflecting from one to the next.
                    double qx = afterQ ? 2 * cx - prevQuadX : cx;
                    double qy = afterQ ? 2 * cy - prevQuadY : cy;
                    double x = ox + r.Number(), y = oy + r.Number();
                    ops.Add(Quad(cx, cy, qx, qy, x, y));
                    cx = x; cy = y; prevQuadX = qx; prevQuadY = qy;
                    break;
                }
                case 'A':
                {
                    double rx = r.Number(), ry = r.Number();
                    double rot = r.Number();
                    bool large = r.Flag(), sweep = r.Flag();
                    double x = ox + r.Number(), y = oy + r.Number();
                    // Arc needs the start point, so it runs before the current point moves to the
                    // arc's end.
                    Arc(ops, cx, cy, rx, ry, rot, large, sweep, x, y);
                    cx = x; cy = y;
                    break;
                }
                case 'Z':
                    ops.Add(new PathOp('Z'));
                    // Later relative commands measure from the subpath start, not from the last
                    // drawn point.
                    cx = subX; cy = subY;
                    break;
                default:
                    throw new FormatException($"Unknown path command '{command}'.");
            }
            // Saved after the switch, so the next S or T sees the command before it, including an
            // implicitly repeated one.
            prevCommand = command;
        }
        return ops;
    }

    /// <summary>Writes path ops back to a normalised SVG <c>d</c> string.</summary>
    public static string Format(IEnumerable<PathOp> ops)
    {
        StringBuilder sb = new();
        foreach (PathOp op in ops)
        {
            // The kind letter follows the previous number with no gap, and parameters are
            // separated by single spaces. For example, a C op with 1.236 and 2.0 writes "C1.24 2
            // …", a Z op writes just "Z", and two ops together may read "M0 0L10 0".
            sb.Append(op.Kind);
            for (int i = 0; i < op.P.Length; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(Math.Round(op.P[i], 2).ToString("0.##", CultureInfo.InvariantCulture));
            }
        }
        return sb.ToString();
    }

    /// <summary>Degree-elevates a quadratic bezier to a cubic one.</summary>
    private static PathOp Quad(double x0, double y0, double qx, double qy, double x, double y) =>
        new('C',
            x0 + 2.0 / 3.0 * (qx - x0), y0 + 2.0 / 3.0 * (qy - y0),
            x + 2.0 / 3.0 * (qx - x), y + 2.0 / 3.0 * (qy - y),
            x, y);

    /// <summary>Approximates an SVG elliptical arc (endpoint form) with cubic bezier segments.</summary>
    private static void Arc(List<PathOp> ops, double x1, double y1, double rx, double ry, double degrees,
        bool large, bool sweep, double x2, double y2)
    {
        if (x1 == x2 && y1 == y2) return;    // a degenerate arc draws nothing
        rx = Math.Abs(rx);
        ry = Math.Abs(ry);
        if (rx == 0 || ry == 0)  // SVG spec: a zero radius degenerates to a straight line
        {
            ops.Add(new PathOp('L', x2, y2));
            return;
        }

        // Converts the x-axis rotation from degrees to radians.
        double phi = degrees * Math.PI / 180;
        double cos = Math.Cos(phi), sin = Math.Sin(phi);
        // Centre parameterisation (SVG spec appendix B.2.4).
        double dx = (x1 - x2) / 2, dy = (y1 - y2) / 2;
        // Gives half the chord between the endpoints, rotated into the ellipse's own axis frame.
        double px = cos * dx + sin * dy, py = -sin * dx + cos * dy;
        double lam = px * px / (rx * rx) + py * py / (ry * ry);
        // A lam above 1 means the radii cannot reach both endpoints. Scaling both radii by
        // sqrt(lam) makes the ellipse just fit, which drives num to about zero so that the centre
        // lands at the chord midpoint.
        if (lam > 1)
        {
            double s = Math.Sqrt(lam);
            rx *= s;
            ry *= s;
        }
        double num = rx * rx * ry * ry - rx * rx * py * py - ry * ry * px * px;
        double den = rx * rx * py * py + ry * ry * px * px;
        // Math.Max absorbs a tiny negative ratio left by rounding. The sign chooses between the
        // two possible centres: when the large and sweep flags are equal, the negative root is
        // used.
        double q = (large == sweep ? -1.0 : 1.0) * Math.Sqrt(Math.Max(0, num / den));
        double cxp = q * rx * py / ry, cyp = -q * ry * px / rx;
        double cx = cos * cxp - sin * cyp + (x1 + x2) / 2;
        double cy = sin * cxp + cos * cyp + (y1 + y2) / 2;

        double ux = (px - cxp) / rx, uy = (py - cyp) / ry;
        double vx = (-px - cxp) / rx, vy = (-py - cyp) / ry;
        double theta1 = Math.Atan2(uy, ux);
        // This is the signed angle from the start vector to the end vector, in the range (-π, π].
        // It is then wrapped so that its sign follows the sweep flag; for example, -π/2 with sweep
        // set becomes 3π/2.
        double delta = Math.Atan2(ux * vy - uy * vx, ux * vx + uy * vy);
        if (!sweep && delta > 0) delta -= 2 * Math.PI;
        else if (sweep && delta < 0) delta += 2 * Math.PI;

        // At most a quarter of a circle per bezier segment.
        int segments = Math.Max(1, (int)Math.Ceiling(Math.Abs(delta) / (Math.PI / 2) - 1e-9));
        // An angle of 3π/2 splits into three quarter-turn steps. The 1e-9 keeps an exact π/2 from
        // rounding up to two segments.
        double step = delta / segments;
        // This is the tangent handle length for a cubic that approximates a unit-circle arc of
        // angle step; a quarter turn gives about 0.552.
        double k = 4.0 / 3.0 * Math.Tan(step / 4);
        for (int s = 0; s < segments; s++)
        {
            double theta = theta1 + s * step;
            double theta2s = theta + step;
            double cos1 = Math.Cos(theta), sin1 = Math.Sin(theta);
            double cos2 = Math.Cos(theta2s), sin2 = Math.Sin(theta2s);
            static (double X, double Y) P(double cx, double cy, double cosP, double sinP, double rx, double ry, double u, double v) =>
                (cx + rx * u * cosP - ry * v * sinP, cy + rx * u * sinP + ry * v * cosP);
            // P scales a unit-circle point by the radii, rotates it by phi and moves it to the
            // centre. Point a is the segment start pushed forward along its tangent, and point b
            // is the segment end pulled back along its tangent.
            var a = P(cx, cy, cos, sin, rx, ry, cos1 - k * sin1, sin1 + k * cos1);
            var b = P(cx, cy, cos, sin, rx, ry, cos2 + k * sin2, sin2 - k * cos2);
            // The last segment ends exactly on (x2, y2), so trigonometric rounding cannot leave a
            // gap before the next command, which starts from that point.
            var (ex, ey) = s == segments - 1 ? (x2, y2) : P(cx, cy, cos, sin, rx, ry, cos2, sin2);
            ops.Add(new PathOp('C', a.X, a.Y, b.X, b.Y, ex, ey));
        }
    }

    /// <summary>Cursor over an SVG path-data string.</summary>
    private sealed class Reader
    {
        private readonly string _s;
        private int _i;

        public Reader(string s) => _s = s;

        public bool AtEnd => _i >= _s.Length;
        public char Peek => _s[_i];

        public char Next() => _s[_i++];

        public void SkipSeparators()
        {
            // Any run of whitespace and commas counts as a single separator.
            while (_i < _s.Length && (char.IsWhiteSpace(_s[_i]) || _s[_i] == ','))
                _i++;
        }

        /// <summary>Reads one coordinate: optional sign, digits with an optional fractional part and an optional exponent.</summary>
        public double Number()
        {
            SkipSeparators();
            int start = _i;
            // A sign is accepted only at the start and at most one dot is taken, so "1-2" reads as
            // 1 and -2, and "0.5.5" reads as 0.5 and .5.
            if (_i < _s.Length && (_s[_i] == '+' || _s[_i] == '-')) _i++;
            bool sawDot = false, sawDigit = false;
            while (_i < _s.Length && (char.IsDigit(_s[_i]) || _s[_i] == '.' && !sawDot))
            {
                if (_s[_i] == '.') sawDot = true;
                else sawDigit = true;
                _i++;
            }
            // The exponent is consumed only when at least one digit follows it; otherwise the
            // cursor rewinds to leave the 'e' unread.
            if (sawDigit && _i < _s.Length && (_s[_i] == 'E' || _s[_i] == 'e'))
            {
                int save = _i++;
                if (_i < _s.Length && (_s[_i] == '+' || _s[_i] == '-')) _i++;
                if (_i < _s.Length && char.IsDigit(_s[_i]))
                    while (_i < _s.Length && char.IsDigit(_s[_i])) _i++;
                else _i = save;
            }
            // Input with no digits, such as "." or "-", throws an exception that reports the start
            // offset.
            if (!sawDigit) throw new FormatException($"A number was expected at {start} in \"{_s}\".");
            // The invariant culture keeps '.' as the decimal separator in every locale.
            return double.Parse(_s.AsSpan(start, _i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }
        /// <summary>Reads a single 0/1 arc flag, which may be glued to the following flag or coordinate.</summary>
        public bool Flag()
        {
            SkipSeparators();
            // Each flag is exactly one character, so in an arc's "0 1110 10" the flags read as 1
            // and 1, followed by x 10 and y 10.
            if (_i < _s.Length && (_s[_i] == '0' || _s[_i] == '1')) return _s[_i++] == '1';
            throw new FormatException($"An arc flag was expected at {_i} in \"{_s}\".");
        }

    }
}
