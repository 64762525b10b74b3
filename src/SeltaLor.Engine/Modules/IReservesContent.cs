/*
 * Lets a module report an optional page rectangle it reserves, given the context.
 */
using SeltaLor.Engine.Geometry;

namespace SeltaLor.Engine.Modules
{
    public interface IReservesContent
    {
        IntRect? ReserveFootprint(in ModuleContext context);
    }
}
