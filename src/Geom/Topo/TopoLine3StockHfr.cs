using System.Collections.Generic;

namespace Hi.Geom.Topo;

public class TopoLine3StockHfr
{
    private readonly Dictionary<(TopoPoint3Hfr, TopoPoint3Hfr), TopoLine3Hfr> lines;
    private readonly object linesLock = new();

    public TopoLine3StockHfr(int capacity)
    {
        lines = new Dictionary<(TopoPoint3Hfr, TopoPoint3Hfr), TopoLine3Hfr>(capacity);
    }

    public IReadOnlyCollection<TopoLine3Hfr> Lines => lines.Values;
    public int Count => lines.Count;

    /// <summary>
    /// The stock's line from p0 to p1, made on the first call for that ordered pair.
    /// </summary>
    public TopoLine3Hfr Call(TopoPoint3Hfr p0, TopoPoint3Hfr p1)
    {
        lock (linesLock)
        {
            if (!lines.TryGetValue((p0, p1), out var res)) lines[(p0, p1)] = res = new TopoLine3Hfr(p0, p1);
            return res;
        }
    }

    /// <summary>
    /// Links every line with its reverse; a line whose reverse is not in the stock keeps null.
    /// </summary>
    public void BuildAdjacentLinesIfExisted()
    {
        foreach (var (ends, line) in lines)
            line.ReversedLine = lines.GetValueOrDefault((ends.Item2, ends.Item1));
    }
}
