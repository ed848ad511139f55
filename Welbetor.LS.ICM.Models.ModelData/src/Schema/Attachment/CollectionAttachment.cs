using System;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// ハンドリング装置の回収側(サンプルラック)に載せるアタッチメント。ラックのどの場所に載るかを持つ。
    /// </summary>
    [Serializable]
    public class CollectionAttachment : Attachment
    {
        /// <summary> XML要素名 </summary>
        public new const string Element_Name = "CollectionAttachment";

        /// <summary> サンプルラックの載る場所 </summary>
        public CollectionAttachmentType CollectionAttachmentType { get; set; }

        protected override string RootElementName { get { return Element_Name; } }

        protected override Type RootType { get { return typeof(CollectionAttachment); } }

        /// <summary>
        /// ファイルから読み込み、読込パスを記録する。
        /// </summary>
        public static new CollectionAttachment Load(string path)
        {
            return Load<CollectionAttachment>(path, true);
        }
    }

    /// <summary>
    /// 回収側のアタッチメントが載る場所
    /// </summary>
    public enum CollectionAttachmentType
    {
        /// <summary> 標準の容器を載せる場所 </summary>
        SampleSpace,
        /// <summary> ブロックトレイ </summary>
        BlockTray,
        /// <summary> マイクロトレイ(標準の場所が複数の容器を受けるとき) </summary>
        MicroTray,
    }
}
