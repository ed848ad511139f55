using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 読み込んだ測定プロトコルを現在の構造に合わせて更新する
    /// </summary>
    public static class ProtocolUpdater
    {
        /// <summary>
        /// Brings a loaded protocol up to the current structure and returns it; passed to
        /// MeasurementProtocol.Load. StructVersion is left as read, so callers can still tell an
        /// old file. The members MeasurementProtocol holds so far need no update: the steps for
        /// older structures are added here together with the members they touch.
        /// </summary>
        public static MeasurementProtocol Execution(MeasurementProtocol protocol)
        {
            return protocol;
        }
    }
}
