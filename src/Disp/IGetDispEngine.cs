/*
 * Exposes one method that returns the implementer's DispEngine.
 */
namespace Hi.Disp;

public interface IGetDispEngine
{
    DispEngine GetDispEngine();
}
