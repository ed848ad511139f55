/*
 * Holds a ReturnValueMaker and the OK and ERROR result strings that derived checkers use.
 */
using Welbetor.LS.ICM.IRobotService;

namespace Welbetor.LS.ICM.Model.Models.Robot
{
    public class InfoChecker
    {
        public ReturnValueMaker ReturnValueMaker;

        protected const string OK = "OK";
        protected const string ERROR = "ERROR";

    }
}
