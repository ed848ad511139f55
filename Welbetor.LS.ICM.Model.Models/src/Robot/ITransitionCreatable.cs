/*
 * Creates a RobotState for a transition, given a RobotStateManager.
 */
namespace Welbetor.LS.ICM.Model.Models.Robot
{
    public interface ITransitionCreatable
    {
        RobotState CreateTransition(RobotStateManager mgr);
    }
}
