/*
 * Describes one holder on an attachment, where a sample container sits, with its centre, lens
 * access window, guide wall, shape, obstacles and container sites. It also carries the container
 * mounted at run time. Clone copies the holder by writing it to an element and reading it back, so
 * the copy holds exactly what that element round trip keeps.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Welbetor.LS.ICM.Models.ModelData.Primitive;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// アタッチメントの試料容器の保持位置(ホルダー)。座標はステージ中心基準[mm]。
    /// </summary>
    [Serializable]
    public class HolderInfo : ICloneable
    {
        /// <summary> ホルダー中心 </summary>
        public Coord Center { get; set; } = new Coord();

        /// <summary> レンズが試料にアクセスできる窓の大きさ(X:幅, Y:高さ) </summary>
        public Coord LensAccessWindowSize { get; set; } = new Coord();

        /// <summary> 容器を突き当てるガイド壁(窓の端からの距離) </summary>
        public IGuideWall GuideWall { get; set; }

        /// <summary> 四方のガイド壁(<see cref="GuideWall"/> が四方型のとき、それ自身) </summary>
        [XmlIgnore]
        public GuideWallAll GuideWallAll
        {
            // The as cast yields null when GuideWall is null or is a guide wall of another kind,
            // so callers must check for null before reading the four sides.
            get { return this.GuideWall as GuideWallAll; }
        }

        /// <summary> ホルダーの形 </summary>
        public ShapeEnum Shape { get; set; }

        /// <summary> 窓の中の障害物 </summary>
        public List<Obstacle> ObstacleList { get; set; } = new List<Obstacle>();

        /// <summary> 容器の置き場所(スライドを並べるホルダー等) </summary>
        public List<ContainerSite> ContainerSites { get; set; } = new List<ContainerSite>();

        /// <summary> 載せた試料容器(実行時に設定し、保存しない) </summary>
        [XmlIgnore]
        public SampleContainer MountedSampleContainer { get; set; }

        public object Clone()
        {
            // Because the copy is rebuilt from an element instead of copied member by member, the
            // Coord objects and lists in the copy are built anew from the element rather than
            // taken from the original.
            return SchemaObjectIO.FromElement(SchemaObjectIO.ToElement(this, nameof(HolderInfo), typeof(HolderInfo)), typeof(HolderInfo));
        }
    }

    /// <summary>
    /// 四方のガイド壁(窓の各辺からの距離[mm])
    /// </summary>
    [Serializable]
    public class GuideWallAll : IGuideWall
    {
        public decimal Left { get; set; }

        public decimal Top { get; set; }

        public decimal Right { get; set; }

        public decimal Bottom { get; set; }

        /// <summary> ガイド壁の高さ(アタッチメント底面から[mm]、未定義なら null) </summary>
        public decimal? Z { get; set; }

        /// <summary>
        /// Writes the wall under its own class name, the same way HolderInfo.Clone writes a holder.
        /// </summary>
        public System.Xml.Linq.XElement GetElement()
        {
            return SchemaObjectIO.ToElement(this, nameof(GuideWallAll), typeof(GuideWallAll));
        }

        /// <summary>
        /// A shallow copy is a full copy here, since every property, including the nullable Z, is a
        /// value type.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }

    /// <summary>
    /// 窓の中の障害物(窓の各辺からの距離[mm])
    /// </summary>
    [Serializable]
    public class Obstacle
    {
        /// <summary>
        /// Left and Top place the obstacle from the window's edges, and Width and Height give its
        /// size, all in mm.
        /// </summary>
        public decimal Left { get; set; }

        public decimal Top { get; set; }

        public decimal Width { get; set; }

        public decimal Height { get; set; }
    }

    /// <summary>
    /// 容器の置き場所。Origine は容器の右下角の位置[mm]。
    /// </summary>
    [Serializable]
    public class ContainerSite
    {
        /// <summary>
        /// The default Coord means a site built without an origin never has a null Origine.
        /// </summary>
        public Coord Origine { get; set; } = new Coord();
    }

    /// <summary>
    /// カバーガラスチャンバー用ガスケット(形状ごとの試料保持面の高さ)
    /// </summary>
    [Serializable]
    public class CoverGlassChamberGasket
    {
        /// <summary> ガスケット形状 </summary>
        public EGasketType GasketType { get; set; }

        /// <summary> アタッチメント底面からの試料保持面の高さ[mm] </summary>
        public decimal SampleHoldingSurfaceFromBottom_mm { get; set; }

        /// <summary> このガスケットでのレンズアクセス窓(X:幅, Y:高さ[mm]、ホルダーの窓と同じなら null) </summary>
        public Coord LensAccessWindowSize { get; set; }
    }
}
