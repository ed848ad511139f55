/*
 * Describes one camera setup: which model, through which grabber and board, behind which filter
 * wheel, and how images are rotated and flipped. The settings file path is kept as a folder plus a
 * relative path, so XML serialization writes those two parts. CamIniFile, Spec, SpecDefault,
 * Property and PropertyDefault are marked XmlIgnore and kept out of serialization. The dummy
 * grabber reads Spec and Property for frame size and timing, and CameraParameterComparer decides
 * sameness from the names, combined file path, board, channel and DCAM information.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems;

namespace Welbetor.LS.ICM.ImageLib.ICaptureDevice
{
    /// <summary>
    /// カメラパラメータ
    /// カメラの機種と接続先(グラバ)、画像の向きを持ち、CameraFactory / CameraProvider はこれを元にカメラを生成する
    /// </summary>
    public partial class CameraParameter
    {
        /// <summary>カメラ</summary>
        public CameraItem Camera { get; set; } = new CameraItem();

        /// <summary>フレームグラバ</summary>
        public GrabberItem Grabber { get; set; } = new GrabberItem();

        /// <summary>画像の回転・反転</summary>
        public ImageRotation ImageRotation { get; set; } = new ImageRotation();

        /// <summary>カメラの取り付け位置(どの蛍光フィルタホイールの後ろか)</summary>
        public CameraPositionItem CameraPosition { get; set; } = new CameraPositionItem();

        /// <summary>
        /// カメラの取り付け位置
        /// </summary>
        public class CameraPositionItem
        {
            /// <summary>カメラの前にある蛍光フィルタホイールの番号(チャネルの蛍光フィルタの位置と照らし合わせる)</summary>
            public int Position { get; set; }
        }

        /// <summary>
        /// カメラの機種と、その仕様・既定値
        /// </summary>
        public class CameraItem
        {
            /// <summary>機種名</summary>
            public CameraName Name { get; set; }

            /// <summary>カメラ設定ファイル(仕様・既定値を保存する XML)のパス(DataForlder と CamIniFileRelativePath から成る)</summary>
            [XmlIgnore]
            public string CamIniFile
            {
                // Nulls count as empty, so folder "Data" and "cam.xml" give "Data" joined to
                // "cam.xml" by the platform separator, and two empty parts give an empty string.
                get { return Path.Combine(this.DataForlder ?? "", this.CamIniFileRelativePath ?? ""); }
                set
                {
                    // Setting splits the path at its last separator. The directory goes to
                    // DataForlder and only the file name to CamIniFileRelativePath, so the getter
                    // rebuilds an equivalent path, and null or empty clears both.
                    this.DataForlder = string.IsNullOrEmpty(value) ? "" : Path.GetDirectoryName(value);
                    this.CamIniFileRelativePath = string.IsNullOrEmpty(value) ? "" : Path.GetFileName(value);
                }
            }

            /// <summary>カメラの設定ファイルを置くフォルダ</summary>
            public string DataForlder { get; set; } = "";

            /// <summary>DataForlder から見たカメラ設定ファイルのパス</summary>
            public string CamIniFileRelativePath { get; set; } = "";

            /// <summary>ゲインの種類</summary>
            public ECameraGainType GainType { get; set; }

            /// <summary>現在の仕様(カメラ生成時に設定ファイルから読み込む)</summary>
            [XmlIgnore]
            public CameraBaseSpecification Spec { get; set; }

            /// <summary>機種の既定の仕様(設定ファイルが無い時に書き出す)</summary>
            [XmlIgnore]
            public CameraBaseSpecification SpecDefault { get; set; }

            /// <summary>現在の属性(カメラ生成時に設定ファイルから読み込む)</summary>
            [XmlIgnore]
            public CameraBaseProperty Property { get; set; }

            /// <summary>機種の既定の属性(設定ファイルが無い時に書き出す)</summary>
            [XmlIgnore]
            public CameraBaseProperty PropertyDefault { get; set; }
        }

        /// <summary>
        /// フレームグラバと、その接続先
        /// </summary>
        public class GrabberItem
        {
            /// <summary>グラバ(取り込みライブラリ)名</summary>
            public GrabberName Name { get; set; }

            /// <summary>接続方式</summary>
            public DeviceInterfaceType DeviceInterfaceType { get; set; }

            /// <summary>接続先名</summary>
            public DeviceInterfaceName DeviceInterfaceName { get; set; }

            /// <summary>CameraLink ボードの設定</summary>
            public CameraLinkItem CameraLink { get; set; } = new CameraLinkItem();

            /// <summary>DCAM の設定</summary>
            public DcamItem Dcam { get; set; } = new DcamItem();
        }

        /// <summary>
        /// CameraLink ボードの設定
        /// </summary>
        public class CameraLinkItem
        {
            /// <summary>ボード番号</summary>
            public int DeviceID { get; set; }

            /// <summary>チャンネル(1 始まり)</summary>
            public int Channel { get; set; } = 1;

            /// <summary>ボードの設定ファイル(先頭を使う、DataForlder と IniFileRelativePathList から成る)</summary>
            public List<string> IniFileList
            {
                // A new list is built on each read, so changes to the returned list are lost; edit
                // IniFileRelativePathList instead. An empty relative list gives an empty list.
                get { return this.IniFileRelativePathList.Select(file => Path.Combine(this.DataForlder ?? "", file)).ToList(); }
            }

            /// <summary>ボードの設定ファイルを置くフォルダ</summary>
            public string DataForlder { get; set; } = "";

            /// <summary>DataForlder から見たボードの設定ファイルのパス</summary>
            public List<string> IniFileRelativePathList { get; set; } = new List<string>();

            /// <summary>カメラ制御用シリアルポート名</summary>
            public string SerialPortName { get; set; } = "";
        }

        /// <summary>
        /// DCAM の設定
        /// </summary>
        public class DcamItem
        {
            /// <summary>開くカメラの機種情報("ベンダー,機種,カメラID,バス," の形)</summary>
            public string information { get; set; } = "";

            /// <summary>DCAM を FrameGrabber.exe のプロセスで動かす(false ならこのプロセスで直接呼ぶ)</summary>
            public bool IsIPC { get; set; } = true;
        }
    }
}
