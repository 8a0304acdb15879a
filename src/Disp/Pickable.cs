namespace Hi.Disp;

/// <summary>
/// Something the user can pick on the panel; IGetPickable hands it out.
/// </summary>
public class Pickable
{
    /// <summary>
    /// Called once by DispEngine.Init. Picking keeps no process-wide state in this library, so
    /// there is nothing to prepare.
    /// </summary>
    internal static void Init() { }
}
