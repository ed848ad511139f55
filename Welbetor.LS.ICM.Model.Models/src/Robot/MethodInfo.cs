/*
 * Pairs a method name with the parameter set it takes.
 */
namespace Welbetor.LS.ICM.Model.Models.Robot
{
    public class MethodInfo
    {
        public string Name { get; set;}
        public Welbetor.LS.ICM.IRobotService.ParameterSet ParamTypes {get;set;}
    }
}
