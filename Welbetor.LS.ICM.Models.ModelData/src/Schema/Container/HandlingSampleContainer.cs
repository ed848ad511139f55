using System;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// ハンドリング装置の回収側に載せる容器。この種類の容器を定義するファイルはこのプログラムに無い。
    /// </summary>
    [Serializable]
    public abstract class HandlingSampleContainer : SampleContainer
    {
    }
}
