using System.Collections.Generic;

namespace Hi.Geom;

/// <summary>
/// A triangle soup as an STL file holds it.
/// </summary>
public class Stl
{
    public Stl(int capacity)
    {
        Tris = new List<Triangle3Double>(capacity);
    }

    public List<Triangle3Double> Tris { get; }
}
