/*
 * Declares StateAction, the handler signature for robot state events.
 */
using Welbetor.LS.ICM.Utils;
using Welbetor.LS.ICM.Consts;

using Welbetor.LS.ICM.Language;


namespace Welbetor.LS.ICM.Model.Models.Robot
{
    public delegate void StateAction(object sender, RobotStateEventArgs eventArgs);
}
