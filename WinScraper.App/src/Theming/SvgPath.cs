/*
 * Turns an SVG path data string into a System.Drawing GraphicsPath that uses winding fill. Parse
 * runs one loop: the nested PathReader yields commands, numbers and flags, and Parse keeps the
 * current point, the figure's start point and the last cubic and quadratic control points so that
 * relative, smooth and close commands resolve. Quadratic curves and elliptical arcs are both
 * emitted as cubic Béziers, through AddQuadratic and AddArc. An exception while parsing disposes
 * the partial path and returns null, and a path with no points also comes back as null.
 */
using System.Drawing.Drawing2D;
using System.Globalization;

namespace WinScraper.App.Theming;

internal static class SvgPath
{
    /// <summary>
    /// Arcs are cut into pieces no wider than a quarter turn. A 200° sweep, for example, becomes
    /// ceil(200 / 90) = 3 cubic segments of about 66.7° each.
    /// </summary>
    private const double MaxArcSegment = Math.PI / 2d;

    /// <summary>
    /// Returns null for null or blank input, for data that throws, and for data that yields no
    /// points. Otherwise the returned path is not disposed here.
    /// </summary>
    public static GraphicsPath? Parse(string? data)
    {
        if (string.IsNullOrWhiteSpace(data))
        {
            return null;
        }

        // Declared outside the try so the catch can dispose whatever was built before the failure.
        GraphicsPath? path = null;
        try
        {
            path = new GraphicsPath(FillMode.Winding);
            var reader = new PathReader(data);
            var current = PointF.Empty;
            var start = PointF.Empty;
            // These two points feed the reflections for S and T. Each is read only when the
            // previous command belongs to the same curve family.
            var lastCubicControl = PointF.Empty;
            var lastQuadraticControl = PointF.Empty;
            var figureStarted = false;
            // '\0' means no command has been seen yet. The active command is kept so bare numbers
            // can repeat it.
            var command = '\0';
            var previousCommand = '\0';

            while (reader.HasMore)
            {
                if (reader.TryReadCommand(out var explicitCommand))
                {
                    command = explicitCommand;
                }
                else if (command == '\0' || !reader.HasNumber)
                {
                    // Numbers before any command, or a token that is neither a command nor a
                    // number, end parsing quietly. Finish then decides the result, so "10 20"
                    // alone yields null.
                    break;
                }
                else
                {
                    // Extra coordinate pairs after a move are implicit line-tos, keeping the same
                    // relative or absolute case; other commands simply repeat. Close takes no
                    // numbers, so numbers after it are malformed data.
                    command = command switch
                    {
                        'M' => 'L',
                        'm' => 'l',
                        'Z' or 'z' => throw new FormatException("Numbers cannot follow a close command in SVG path data."),
                        _ => command
                    };
                }

                // Lowercase commands are relative to the current point. With current (5,5), "l 10
                // 0" draws to (15,5).
                var origin = char.IsLower(command) ? current : PointF.Empty;
                switch (char.ToUpperInvariant(command))
                {
                    case 'M':
                        var move = new PointF(origin.X + reader.ReadNumber(), origin.Y + reader.ReadNumber());
                        // A later move must open a new figure so its segments don't join the
                        // previous subpath. After a close, the flag is already false.
                        if (figureStarted)
                        {
                            path.StartFigure();
                        }
                        figureStarted = true;
                        current = move;
                        start = move;
                        break;

                    case 'L':
                        var line = new PointF(origin.X + reader.ReadNumber(), origin.Y + reader.ReadNumber());
                        path.AddLine(current, line);
                        current = line;
                        break;

                    case 'H':
                        // H reads one number and keeps the current Y. V below keeps the current X.
                        var horizontal = new PointF(origin.X + reader.ReadNumber(), current.Y);
                        path.AddLine(current, horizontal);
                        current = horizontal;
                        break;

                    case 'V':
                        var vertical = new PointF(current.X, origin.Y + reader.ReadNumber());
                        path.AddLine(current, vertical);
                        current = vertical;
                        break;

                    case 'C':
                        var c1 = new PointF(origin.X + reader.ReadNumber(), origin.Y + reader.ReadNumber());
                        var c2 = new PointF(origin.X + reader.ReadNumber(), origin.Y + reader.ReadNumber());
                        var c3 = new PointF(origin.X + reader.ReadNumber(), origin.Y + reader.ReadNumber());
                        path.AddBezier(current, c1, c2, c3);
                        // The second control is kept because a following S mirrors it.
                        lastCubicControl = c2;
                        current = c3;
                        break;

                    case 'S':
                        // Mirrors the previous cubic's second control about the current point;
                        // otherwise the current point itself is used. A control at (8,2) with
                        // current (10,5) gives (12,8).
                        var s1 = IsCubic(previousCommand) ? Reflect(lastCubicControl, current) : current;
                        var s2 = new PointF(origin.X + reader.ReadNumber(), origin.Y + reader.ReadNumber());
                        var s3 = new PointF(origin.X + reader.ReadNumber(), origin.Y + reader.ReadNumber());
                        path.AddBezier(current, s1, s2, s3);
                        lastCubicControl = s2;
                        current = s3;
                        break;

                    case 'Q':
                        var q1 = new PointF(origin.X + reader.ReadNumber(), origin.Y + reader.ReadNumber());
                        var q2 = new PointF(origin.X + reader.ReadNumber(), origin.Y + reader.ReadNumber());
                        AddQuadratic(path, current, q1, q2);
                        lastQuadraticControl = q1;
                        current = q2;
                        break;

                    case 'T':
                        var t1 = IsQuadratic(previousCommand) ? Reflect(lastQuadraticControl, current) : current;
                        var t2 = new PointF(origin.X + reader.ReadNumber(), origin.Y + reader.ReadNumber());
                        AddQuadratic(path, current, t1, t2);
                        // The reflected control is stored, so a run of T commands keeps chaining
                        // reflections.
                        lastQuadraticControl = t1;
                        current = t2;
                        break;

                    // Only the endpoint gets the relative offset; radii and rotation are taken as
                    // written.
                    case 'A':
                        var rx = reader.ReadNumber();
                        var ry = reader.ReadNumber();
                        var rotation = reader.ReadNumber();
                        var largeArc = reader.ReadFlag();
                        var sweep = reader.ReadFlag();
                        var arcEnd = new PointF(origin.X + reader.ReadNumber(), origin.Y + reader.ReadNumber());
                        AddArc(path, current, arcEnd, rx, ry, rotation, largeArc, sweep);
                        current = arcEnd;
                        break;

                    case 'Z':
                        // Closing returns the pen to the figure's start and clears the flag, so
                        // the next M needs no StartFigure.
                        path.CloseFigure();
                        current = start;
                        figureStarted = false;
                        break;

                    default:
                        // An unknown letter stops parsing without error and keeps what was drawn
                        // so far.
                        return Finish(path);
                }

                // Recorded after drawing so S and T see the command just before them. An implicit
                // repeat after M records 'L' or 'l'.
                previousCommand = command;
            }

            return Finish(path);
        }
        catch (Exception)
        {
            // Covers the reader's FormatException and any other failure. The half-built path is
            // disposed before returning null.
            path?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// An empty path is disposed here so that callers only ever get a path with points, or null.
    /// </summary>
    private static GraphicsPath? Finish(GraphicsPath path)
    {
        if (path.PointCount == 0)
        {
            path.Dispose();
            return null;
        }

        return path;
    }

    private static bool IsCubic(char command)
    {
        // Both cases are listed because previousCommand keeps the case it was written in.
        return command is 'C' or 'S' or 'c' or 's';
    }

    private static bool IsQuadratic(char command)
    {
        return command is 'Q' or 'T' or 'q' or 't';
    }

    private static PointF Reflect(PointF control, PointF about)
    {
        // Point mirror: 2·about − control.
        return new PointF(
            (2f * about.X) - control.X,
            (2f * about.Y) - control.Y);
    }

    /// <summary>
    /// Raises a quadratic to a cubic by placing each cubic control two thirds of the way from an
    /// endpoint toward the quadratic control. For start (0,0), control (3,3) and end (6,0) this
    /// gives (2,2) and (4,2).
    /// </summary>
    private static void AddQuadratic(GraphicsPath path, PointF start, PointF control, PointF end)
    {
        var firstControl = new PointF(
            start.X + (2f / 3f) * (control.X - start.X),
            start.Y + (2f / 3f) * (control.Y - start.Y));
        var secondControl = new PointF(
            end.X + (2f / 3f) * (control.X - end.X),
            end.Y + (2f / 3f) * (control.Y - end.Y));
        path.AddBezier(start, firstControl, secondControl, end);
    }

    private static void AddArc(
        GraphicsPath path,
        PointF start,
        PointF end,
        float rx,
        float ry,
        float rotationDegrees,
        bool largeArc,
        bool sweep)
    {
        // Coincident endpoints draw nothing at all.
        if (Math.Abs(start.X - end.X) < 0.000001f && Math.Abs(start.Y - end.Y) < 0.000001f)
        {
            return;
        }

        var radiusX = Math.Abs((double)rx);
        var radiusY = Math.Abs((double)ry);
        // A zero radius degrades the arc to a straight line.
        if (radiusX < 0.000001 || radiusY < 0.000001)
        {
            path.AddLine(start, end);
            return;
        }

        var rotation = rotationDegrees * Math.PI / 180d;
        var cosRotation = Math.Cos(rotation);
        var sinRotation = Math.Sin(rotation);
        // Half the chord, rotated by the negative rotation, expresses the start point in the
        // ellipse's own axes relative to the chord midpoint.
        var dx = (start.X - end.X) / 2d;
        var dy = (start.Y - end.Y) / 2d;
        var x1 = (cosRotation * dx) + (sinRotation * dy);
        var y1 = (-sinRotation * dx) + (cosRotation * dy);

        // A value above 1 means the radii cannot span the endpoints, so both are scaled up until
        // the ellipse just fits. For rx = ry = 1 from (0,0) to (4,0), x1 = −2 and y1 = 0, so the
        // value is 4 and the radii become 2.
        var radiusScale = ((x1 * x1) / (radiusX * radiusX)) + ((y1 * y1) / (radiusY * radiusY));
        if (radiusScale > 1d)
        {
            var scale = Math.Sqrt(radiusScale);
            radiusX *= scale;
            radiusY *= scale;
        }

        var numerator = (radiusX * radiusX * radiusY * radiusY) - (radiusX * radiusX * y1 * y1) - (radiusY * radiusY * x1 * x1);
        var denominator = (radiusX * radiusX * y1 * y1) + (radiusY * radiusY * x1 * x1);
        // This is the centre's offset from the midpoint. It is clamped at zero because after
        // scaling, rounding can push the numerator slightly negative, and a zero denominator gives
        // no offset.
        var factor = denominator <= 0d ? 0d : Math.Sqrt(Math.Max(0d, numerator / denominator));
        // Two centres fit the endpoints. Equal flags pick the one on the opposite side.
        if (largeArc == sweep)
        {
            factor = -factor;
        }

        var cx1 = factor * radiusX * y1 / radiusY;
        var cy1 = -factor * radiusY * x1 / radiusX;
        // Rotates the centre back to user space and moves it to the chord midpoint.
        var centerX = (cosRotation * cx1) - (sinRotation * cy1) + ((start.X + end.X) / 2d);
        var centerY = (sinRotation * cx1) + (cosRotation * cy1) + ((start.Y + end.Y) / 2d);

        var startAngle = Angle(1d, 0d, (x1 - cx1) / radiusX, (y1 - cy1) / radiusY);
        var delta = Angle((x1 - cx1) / radiusX, (y1 - cy1) / radiusY, (-x1 - cx1) / radiusX, (-y1 - cy1) / radiusY);
        // Forces the sweep direction: a false sweep needs a negative angle change and a true sweep
        // needs a positive one, so a full turn is added or removed.
        if (!sweep && delta > 0d)
        {
            delta -= 2d * Math.PI;
        }
        else if (sweep && delta < 0d)
        {
            delta += 2d * Math.PI;
        }

        var segments = Math.Max(1, (int)Math.Ceiling(Math.Abs(delta) / MaxArcSegment));
        var step = delta / segments;
        // The standard cubic handle length for a circular arc step. For a 90° step it is about
        // 0.552 times the radius.
        var handle = (4d / 3d) * Math.Tan(step / 4d);
        // The first curve starts at the given start point rather than a recomputed one.
        var cursor = start;

        for (var index = 0; index < segments; index++)
        {
            var a1 = startAngle + (index * step);
            var a2 = a1 + step;
            var cos1 = Math.Cos(a1);
            var sin1 = Math.Sin(a1);
            var cos2 = Math.Cos(a2);
            var sin2 = Math.Sin(a2);

            var end2 = MapEllipse(centerX, centerY, radiusX, radiusY, cosRotation, sinRotation, cos2, sin2);
            // Tangents are the derivatives of (rx·cos a, ry·sin a). They are rotated below, with
            // control1 pushed forward from the segment start and control2 pulled back from its
            // end.
            var tangent1X = -radiusX * sin1;
            var tangent1Y = radiusY * cos1;
            var tangent2X = -radiusX * sin2;
            var tangent2Y = radiusY * cos2;
            var control1 = new PointF(
                (float)(cursor.X + (handle * ((cosRotation * tangent1X) - (sinRotation * tangent1Y)))),
                (float)(cursor.Y + (handle * ((sinRotation * tangent1X) + (cosRotation * tangent1Y)))));
            var control2 = new PointF(
                (float)(end2.X - (handle * ((cosRotation * tangent2X) - (sinRotation * tangent2Y)))),
                (float)(end2.Y - (handle * ((sinRotation * tangent2X) + (cosRotation * tangent2Y)))));

            path.AddBezier(cursor, control1, control2, end2);
            cursor = end2;
        }
    }

    /// <summary>
    /// Maps a parameter angle to a point on the rotated ellipse: scale by the radii, rotate by phi,
    /// then translate to the centre.
    /// </summary>
    private static PointF MapEllipse(
        double cx,
        double cy,
        double rx,
        double ry,
        double cosPhi,
        double sinPhi,
        double cosA,
        double sinA)
    {
        var inner1 = rx * cosA;
        var inner2 = ry * sinA;
        return new PointF(
            (float)((cosPhi * inner1) - (sinPhi * inner2) + cx),
            (float)((sinPhi * inner1) + (cosPhi * inner2) + cy));
    }

    /// <summary>
    /// Signed angle from u to v in the range −π to π, with the sign taken from the cross product.
    /// For u = (1,0) and v = (0,−1) it is −π/2, and zero-length vectors give 0.
    /// </summary>
    private static double Angle(double ux, double uy, double vx, double vy)
    {
        var dot = (ux * vx) + (uy * vy);
        var length = Math.Sqrt(((ux * ux) + (uy * uy)) * ((vx * vx) + (vy * vy)));
        if (length <= 0d)
        {
            return 0d;
        }

        // Clamping keeps Acos from receiving values just outside ±1 caused by rounding.
        var angle = Math.Acos(Math.Min(1d, Math.Max(-1d, dot / length)));
        return ux * vy - uy * vx < 0d ? -angle : angle;
    }

    /// <summary>
    /// Forward-only cursor over the data. Every read first skips commas and whitespace.
    /// </summary>
    private sealed class PathReader
    {
        private readonly string _data;
        private int _index;

        public PathReader(string data)
        {
            _data = data;
        }

        public bool HasMore
        {
            get
            {
                SkipSeparators();
                return _index < _data.Length;
            }
        }

        /// <summary>
        /// Looks at one character only, so a sign or a leading dot counts as the start of a number.
        /// </summary>
        public bool HasNumber
        {
            get
            {
                SkipSeparators();
                if (_index >= _data.Length)
                {
                    return false;
                }

                var ch = _data[_index];
                return char.IsDigit(ch) || ch == '-' || ch == '+' || ch == '.';
            }
        }

        public bool TryReadCommand(out char command)
        {
            SkipSeparators();
            command = '\0';
            if (_index >= _data.Length)
            {
                return false;
            }

            var ch = _data[_index];
            // E is excluded as a command so an exponent marker can never start one.
            if (!char.IsLetter(ch) || ch == 'e' || ch == 'E')
            {
                return false;
            }

            command = ch;
            _index++;
            return true;
        }

        /// <summary>
        /// Reads an optional sign, digits, at most one dot and exponents. A second dot or sign
        /// starts the next number, so "0.5.5" reads 0.5 then .5, and "10-5" reads 10 then −5.
        /// </summary>
        public float ReadNumber()
        {
            SkipSeparators();
            var start = _index;
            if (_index < _data.Length && (_data[_index] == '-' || _data[_index] == '+'))
            {
                _index++;
            }

            var hasDot = false;
            while (_index < _data.Length)
            {
                var ch = _data[_index];
                if (char.IsDigit(ch))
                {
                    _index++;
                    continue;
                }

                if (ch == '.' && !hasDot)
                {
                    hasDot = true;
                    _index++;
                    continue;
                }

                if ((ch == 'e' || ch == 'E') && _index + 1 < _data.Length &&
                    (char.IsDigit(_data[_index + 1]) || _data[_index + 1] == '-' || _data[_index + 1] == '+'))
                {
                    // Consumes the 'e' together with the digit or sign after it, so "1e-3"
                    // continues to the 3.
                    _index += 2;
                    continue;
                }

                break;
            }

            if (_index == start)
            {
                // Nothing was consumed. The exception is caught in Parse, which then returns null.
                throw new FormatException("Expected a number in SVG path data.");
            }

            return float.Parse(
                _data.Substring(start, _index - start),
                NumberStyles.Float,
                CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads a single '0' or '1' character, so packed flags such as "1110 10" give two true
        /// flags and then the numbers 10 and 10. Any other token is read as a number, where nonzero
        /// means true.
        /// </summary>
        public bool ReadFlag()
        {
            SkipSeparators();
            if (_index < _data.Length && (_data[_index] == '0' || _data[_index] == '1'))
            {
                var value = _data[_index] == '1';
                _index++;
                return value;
            }

            return ReadNumber() != 0f;
        }

        /// <summary>
        /// Commas and whitespace are treated alike, and runs of several are skipped.
        /// </summary>
        private void SkipSeparators()
        {
            while (_index < _data.Length)
            {
                var ch = _data[_index];
                if (ch != ',' && !char.IsWhiteSpace(ch))
                {
                    break;
                }

                _index++;
            }
        }
    }
}
