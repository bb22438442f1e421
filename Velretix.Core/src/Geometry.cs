namespace Velretix.Core;

using System.Globalization;

/// <summary>
/// Plane geometry of the pipeline. Angles are in degrees unless a name says otherwise; rotations
/// are counter-clockwise in world coordinates. A line is kept in normal form (see MyLine).
/// </summary>
public static class Geometry
{
    public static double Distance(float x1, float y1, float x2, float y2)
        => Math.Sqrt((double)(x2 - x1) * (x2 - x1) + (double)(y2 - y1) * (y2 - y1));

    public static double Distance(MyPoint p1, MyPoint p2) => Distance(p1.X, p1.Y, p2.X, p2.Y);

    public static double MySin(float degrees) => Math.Sin(degrees * Math.PI / 180);

    /// <summary>Turns p about centre by theta degrees; the other fields of p are kept.</summary>
    public static MyPoint RotatePoint(MyPoint p, MyPoint centre, float theta)
    {
        double r = theta * Math.PI / 180, c = Math.Cos(r), s = Math.Sin(r);
        double dx = p.X - centre.X, dy = p.Y - centre.Y;
        p.X = (float)(centre.X + dx * c - dy * s);
        p.Y = (float)(centre.Y + dx * s + dy * c);
        return p;
    }

    /// <summary>The line through p1 and p2, ends included.</summary>
    public static MyLine BuildLineFrom2Points(MyPoint p1, MyPoint p2)
    {
        var l = new MyLine { x1 = p1.X, y1 = p1.Y, x2 = p2.X, y2 = p2.Y };
        double a = Math.Atan2(p2.Y - p1.Y, p2.X - p1.X);
        l.a = (float)a;
        l.b = (float)(-p1.X * Math.Sin(a) + p1.Y * Math.Cos(a));
        return l;
    }

    /// <summary>
    /// Orthogonal least-squares line through p[first..last] (both included); its ends are the
    /// first and last points projected onto it.
    /// </summary>
    public static MyLine GetLeastSquareLine(MyPoint[] p, int first, int last)
    {
        double mx = 0, my = 0, sxx = 0, syy = 0, sxy = 0;
        int n = last - first + 1;
        for (int i = first; i <= last; i++) { mx += p[i].X; my += p[i].Y; }
        mx /= n; my /= n;
        for (int i = first; i <= last; i++)
        {
            double dx = p[i].X - mx, dy = p[i].Y - my;
            sxx += dx * dx; syy += dy * dy; sxy += dx * dy;
        }
        double a = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
        var l = new MyLine { a = (float)a, b = (float)(-mx * Math.Sin(a) + my * Math.Cos(a)), first = first, last = last };
        var e1 = ProjectPointToLine(p[first].X, p[first].Y, l.a, l.b, first);
        var e2 = ProjectPointToLine(p[last].X, p[last].Y, l.a, l.b, last);
        l.x1 = e1.X; l.y1 = e1.Y; l.x2 = e2.X; l.y2 = e2.Y;
        return l;
    }

    public static double GetDistanceOfpointFromMyLine(MyPoint p, MyLine l)
        => Math.Abs(-p.X * Math.Sin(l.a) + p.Y * Math.Cos(l.a) - l.b);

    /// <summary>Mean distance of p[first..last] from l.</summary>
    public static float AverDistanceFromLine(MyLine l, MyPoint[] p, int last, int first)
    {
        double sum = 0;
        for (int i = first; i <= last; i++) sum += GetDistanceOfpointFromMyLine(p[i], l);
        return (float)(sum / (last - first + 1));
    }

    /// <summary>Where two lines cross; parallel lines give a point at infinity or NaN.</summary>
    public static MyPoint IntersectionOfMylines(MyLine l1, MyLine l2)
    {
        double s1 = Math.Sin(l1.a), c1 = Math.Cos(l1.a), s2 = Math.Sin(l2.a), c2 = Math.Cos(l2.a);
        double det = -s1 * c2 + s2 * c1;
        return new MyPoint
        {
            X = (float)((l1.b * c2 - l2.b * c1) / det),
            Y = (float)((-s1 * l2.b + s2 * l1.b) / det)
        };
    }

    /// <summary>The foot of (x, y) on the line (a, b); index is kept as its indPoint.</summary>
    public static MyPoint ProjectPointToLine(float x, float y, float a, float b, int index)
    {
        double s = Math.Sin(a), c = Math.Cos(a), d = -x * s + y * c - b;
        return new MyPoint { X = (float)(x + d * s), Y = (float)(y - d * c), indPoint = index };
    }

    /// <summary>
    /// A linear dimension from (x1, y1) to (x2, y2), drawn on the left of that direction. The
    /// offsets are unit vectors that the canvas scales to pixels: l1..l2 the extension lines,
    /// arrow[4] and arrow[5] the ends of the dimension line at p1 and p2, arrow[0], arrow[1] and
    /// arrow[2], arrow[3] the arrow head wings there, arrow[6] the direction, arrow[7] the normal
    /// and arrow[8] the text position. text is the length in the current units.
    /// </summary>
    public static void BuildDimensionFromPoints(ref StDimension d, float x1, float y1, float x2, float y2)
    {
        double len = Distance(x1, y1, x2, y2);
        float ux = len > 0 ? (float)((x2 - x1) / len) : 1, uy = len > 0 ? (float)((y2 - y1) / len) : 0;
        float nx = -uy, ny = ux;
        MyPoint V(float ax, float ay) => new MyPoint { X = ax, Y = ay };
        d.p1 = V(x1, y1);
        d.p2 = V(x2, y2);
        d.l1 = V(nx * 0.2f, ny * 0.2f);
        d.l2 = V(nx * 1.3f, ny * 1.3f);
        d.arrow = new[]
        {
            V(nx * 1.2f + ux * 0.4f, ny * 1.2f + uy * 0.4f), V(nx * 0.8f + ux * 0.4f, ny * 0.8f + uy * 0.4f),
            V(nx * 1.2f - ux * 0.4f, ny * 1.2f - uy * 0.4f), V(nx * 0.8f - ux * 0.4f, ny * 0.8f - uy * 0.4f),
            V(nx, ny), V(nx, ny), V(ux, uy), V(nx, ny), V(nx * 1.5f, ny * 1.5f)
        };
        d.text = Math.Round(len * AppRuntimeState.gbUnitsDivision, AppRuntimeState.DecimalPlaces)
            .ToString("F" + AppRuntimeState.DecimalPlaces, CultureInfo.InvariantCulture);
    }

    // Hand-drawn strokes are one session-file field: strokes split by '|', points by ';', and
    // the x and y of a point by a space, e.g. "1.5 2;1.6 2.2|3 4;3.1 4".
    static List<MyPoint[]> ParseHand(string? hand)
    {
        var strokes = new List<MyPoint[]>();
        if (string.IsNullOrEmpty(hand)) return strokes;
        foreach (var s in hand.Split('|', StringSplitOptions.RemoveEmptyEntries))
            strokes.Add(s.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(pt => pt.Trim().Split(' '))
                .Select(xy => new MyPoint { X = (float)ScanPipeline.Val(xy[0]), Y = (float)ScanPipeline.Val(xy.Length > 1 ? xy[1] : "") })
                .ToArray());
        return strokes;
    }

    static string FormatHand(IEnumerable<MyPoint[]> strokes)
        => string.Join("|", strokes.Select(s => string.Join(";", s.Select(p =>
            p.X.ToString(CultureInfo.InvariantCulture) + " " + p.Y.ToString(CultureInfo.InvariantCulture)))));

    /// <summary>World strokes of a hand note to the scan's local frame (its origin and heading).</summary>
    public static string HandToLocal(string strokes, float mvx, float mvy, float th)
        => FormatHand(ParseHand(strokes).Select(s => s.Select(p =>
            RotatePoint(new MyPoint { X = p.X - mvx, Y = p.Y - mvy }, new MyPoint(), -th)).ToArray()));

    /// <summary>The strokes of a hand note in world coordinates for a scan at mvx, mvy, th.</summary>
    public static List<MyPoint[]> HandWorldStrokes(string? hand, float mvx, float mvy, float th)
        => ParseHand(hand).Select(s => s.Select(p =>
        {
            var w = RotatePoint(p, new MyPoint(), th);
            w.X += mvx; w.Y += mvy;
            return w;
        }).ToArray()).ToList();

    /// <summary>Scales every stroke coordinate (metres to mm); null stays null.</summary>
    public static string? HandScale(string? hand, float factor)
        => hand == null ? null : FormatHand(ParseHand(hand).Select(s => s.Select(p =>
            new MyPoint { X = p.X * factor, Y = p.Y * factor }).ToArray()));
}
