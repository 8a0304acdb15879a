/*
 * Exposes one method that returns the implementer's Pickable.
 */
namespace Hi.Disp;

public interface IGetPickable
{
    Pickable GetPickable();
}
