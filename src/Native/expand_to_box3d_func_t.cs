using Hi.Geom;

namespace Hi.Native;

/// <summary>
/// Native callback that grows dst by the extent of the object behind para; para is passed back
/// unchanged.
/// </summary>
public unsafe delegate void expand_to_box3d_func_t(void* para, box3d_t* dst);
