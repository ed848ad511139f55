/*
 * Declares an empty model class that holds no state or behaviour.
 */
namespace Welbetor.LS.ICM.AdjustmentTool.Model
{
    public class MakeCommandManager
    {
    }
}
