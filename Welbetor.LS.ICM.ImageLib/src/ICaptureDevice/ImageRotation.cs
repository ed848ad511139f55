/*
 * Converts between a clockwise quarter-turn rotation with optional flips and System.Drawing's
 * RotateFlipType, whose values 0–3 are the four rotations and 4–7 the same rotations with a
 * horizontal flip.
 */
using System.Drawing;

namespace Welbetor.LS.ICM.ImageLib.ICaptureDevice
{
    /// <summary>
    /// カメラ画像の回転と反転(回転してから反転する)
    /// </summary>
    public class ImageRotation
    {
        /// <summary>時計回りの回転角度(90度単位)</summary>
        public int Rotation { get; set; }

        /// <summary>左右反転</summary>
        public bool HorizontalFrip { get; set; }

        /// <summary>上下反転</summary>
        public bool VerticalFrip { get; set; }

        /// <summary>
        /// System.Drawing の回転・反転の種類に変換する
        /// 上下反転は 180 度回転して左右反転するのと同じ、両方の反転は 180 度回転と同じ
        /// </summary>
        public RotateFlipType ToRotateFlipType()
        {
            // Brings any angle, negative ones too, into a quarter count of 0–3 and drops any
            // remainder under 90: -90 gives ((-90 + 360) % 360) / 90 = 3.
            int quarter = ((this.Rotation % 360) + 360) % 360 / 90;
            bool flipX = this.HorizontalFrip;
            if (this.VerticalFrip)
            {
                // A vertical flip becomes a half turn plus a toggled horizontal flip: Rotation 270
                // with only VerticalFrip gives quarter 1 and flipX true, so 5, which is
                // Rotate90FlipX.
                quarter = (quarter + 2) % 4;
                flipX = !flipX;
            }
            return (RotateFlipType)(quarter + (flipX ? 4 : 0));
        }

        /// <summary>
        /// System.Drawing の回転・反転の種類から作る(ToRotateFlipType の逆、上下反転は使わない)
        /// </summary>
        public static ImageRotation CreateImageRotation(RotateFlipType type)
        {
            return new ImageRotation { Rotation = (int)type % 4 * 90, HorizontalFrip = (int)type >= 4, VerticalFrip = false };
        }

        /// <summary>同じ回転・反転か</summary>
        public override bool Equals(object obj)
        {
            // Compares the raw fields, so Rotation 90 and 450 are unequal even though both map to
            // the same RotateFlipType.
            return obj is ImageRotation other && other.Rotation == this.Rotation
                && other.HorizontalFrip == this.HorizontalFrip && other.VerticalFrip == this.VerticalFrip;
        }

        /// <summary>ハッシュ値</summary>
        public override int GetHashCode()
        {
            return this.Rotation ^ (this.HorizontalFrip ? 0x1000 : 0) ^ (this.VerticalFrip ? 0x2000 : 0);
        }
    }
}
