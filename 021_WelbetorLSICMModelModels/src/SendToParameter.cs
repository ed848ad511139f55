using System;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 外部アプリケーション(ImageJ)への画像送信の設定
    /// </summary>
    [Serializable]
    public class SendToParameter
    {
    }
}
