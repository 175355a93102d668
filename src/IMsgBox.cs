/*
 * Abstraction for showing a message and returning a yes/no result.
 */
namespace SolneRo
{
    public interface IMsgBox
    {
        bool Show(string msg);
    }
}
