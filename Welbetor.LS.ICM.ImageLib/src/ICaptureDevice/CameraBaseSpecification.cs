/*
 * Holds the fixed per-model values read from the settings file. The dummy grabber uses the
 * effective pixel counts as its unbinned frame size. CameraAccessor, when built from a
 * specification, reports those counts as the device pixel counts and takes its cell sizes from
 * here.
 */
using System.Xml.Linq;
using Welbetor.LS.ICM.ImageLib.CaptureDevice.Camera;

namespace Welbetor.LS.ICM.ImageLib.ICaptureDevice
{
    /// <summary>
    /// カメラの仕様(機種で決まる値)
    /// </summary>
    public class CameraBaseSpecification : ElementsConvertible
    {
        /// <summary>
        /// 要素から生成する(要素が無ければ既定値のまま)
        /// </summary>
        public static CameraBaseSpecification GetInstance(XElement element, XNamespace nn)
        {
            // Only the element is handed to the inherited CreateFromElement.
            return CreateFromElement<CameraBaseSpecification>(element);
        }

        /// <summary>電子回路の水平有効画素数</summary>
        public int EffectiveHorizontalPixels_pixel { get; set; }

        /// <summary>電子回路の垂直有効画素数</summary>
        public int EffectiveVerticalPixels_pixel { get; set; }

        /// <summary>水平画素サイズ(対物 1 倍時)</summary>
        public decimal HorizonalCellSize_um { get; set; }

        /// <summary>垂直画素サイズ(対物 1 倍時)</summary>
        public decimal VerticalCellSize_um { get; set; }

        /// <summary>ゲインの指定方法</summary>
        public CameraParameter.ECameraGainType GainType { get; set; }

        /// <summary>設定可能なビニング</summary>
        public int[] AvailableBinnings { get; set; }

        /// <summary>選択式ゲインの選択肢の表示名(番号は並び順)</summary>
        public string[] AvailableGainDetails { get; set; }
    }
}
