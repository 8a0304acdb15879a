namespace Hi.Geom;

/// <summary>
/// An STL facet: three corners and the facet normal.
/// </summary>
public record Triangle3Double(vec3d_t P0, vec3d_t P1, vec3d_t P2, vec3d_t Normal);
