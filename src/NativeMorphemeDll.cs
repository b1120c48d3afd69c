/*
 * Declares NativeMorphemeDll, a class with no members, in the engine namespace.
 */
namespace Ixtarex.Engine
{
    public class NativeMorphemeDll
    {

    }
}
