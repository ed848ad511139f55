using System.ServiceModel;

namespace Welbetor.LS.ICM.IRobotService
{
    /// <summary>
    /// SiLA デバイスのコマンドサービス (共通コマンド)。
    /// </summary>
    [ServiceContract(Namespace = "http://sila.coop")]
    public interface ICommandService
    {
    }

    /// <summary>
    /// SiLA コマンドサービス V1 (エラー時の継続タスクを受け取るだけのスケジューラー向け)。
    /// </summary>
    [ServiceContract(Namespace = "http://sila.coop")]
    public interface ICommandServiceV1 : ICommandService
    {
    }

    /// <summary>
    /// SiLA コマンドサービス V2 (継続タスクをやり取りするスケジューラー向け)。
    /// </summary>
    [ServiceContract(Namespace = "http://sila.coop")]
    public interface ICommandServiceV2 : ICommandService
    {
    }
}
