using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// チャネルが使うカメラの接続先を引くための装置構成(AppModel が設定する、プロセス全体で一つ)
    /// </summary>
    public static class ChannelCamportInfoWrap
    {
        /// <summary>装置構成</summary>
        public static EquipmentConfiguration EquipmentConfiguration { get; set; }
    }
}
