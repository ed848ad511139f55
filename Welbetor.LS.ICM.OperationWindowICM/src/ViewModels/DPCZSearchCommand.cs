/*
 * Runs DPCImageProjector.SearchZIndex on a thread-pool thread, loading each Z as a clone of
 * provider[z − 1], so z is 1-based and the search can dispose its copies freely. callBack is
 * invoked on that pool thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class DPCZSearchCommand
    {

        public void Exec(List<YImage> provider, int zIndexRange, int zMin, int zMax, Action<bool, int[]> callBack)
        {
            Func<int, YImage> loadImageFunc = z => LoadImage(provider, z);

            ThreadPool.QueueUserWorkItem(new WaitCallback((context) =>
            {
                var result = DPCImageProjector.SearchZIndex(loadImageFunc, zMin, zMax, zIndexRange);
                callBack(result != null, result);
            }));
        }

        private YImage LoadImage(List<YImage> provider, int z)
        {
            return (YImage)provider[z - 1].Clone();
        }
    }
}
