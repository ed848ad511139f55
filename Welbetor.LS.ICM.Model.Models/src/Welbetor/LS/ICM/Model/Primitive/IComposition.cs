/*
 * Tree node contract with a settable parent link and a settable child list.
 */
using System.Collections.Generic;

namespace Welbetor.LS.ICM.Model.Primitive
{
    public interface IComposition
    {
        IComposition Parent { get; set; }

        List<IComposition> Children { get; set; }
    }
}
