/*
 * Static slot through which service instances reach the shared ConnectionManager.
 */
namespace Welbetor.LS.ICM.ExternalController
{
    class ConnectionManagerHolder
    {
        public static ConnectionManager Instance { get; set; }
    }
}
