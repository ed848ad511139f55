using System.Collections;
using Welbetor.LS.ICM.ImageLib.Images;

namespace Welbetor.LS.ICM.Models.ModelData.Data
{
    /// <summary>
    /// 画像データを保持するクラス
    /// </summary>
    public class FilteredImage : YCVImage
    {
        /// <summary>
        /// 画像種別
        /// </summary>
        private EImageType imageType;

        /// <summary>
        /// C# 用浮動小数点値画像データ
        /// </summary>
        public float[] floatData;

        /// <summary>
        /// C# 用 0/1 バイナリ値画像データ
        /// </summary>
        public byte[] binaryData;

        /// <summary>
        /// C# 用 0/1 バイナリ値画像データ(ビット配置)
        /// </summary>
        private BitArray binaryDataBA;

        /// <summary>
        /// ラベリングデータ
        /// </summary>
        public YRegions labelData;

        /// <summary>
        /// Gets or sets 画像種別
        /// </summary>
        public EImageType ImageType
        {
            // ImageType follows whichever data setter ran last. The array fields are public, so
            // writing them directly skips that update.
            get
            {
                return this.imageType;
            }

            set
            {
                this.imageType = value;
            }
        }

        /// <summary>
        /// Gets or sets C# 用浮動小数点値画像データ.
        /// </summary>
        public float[] FloatData
        {
            get
            {
                return this.floatData;
            }

            set
            {
                this.floatData = value;
                // Setting float data marks the image as Float, even if other data arrays are still
                // filled.
                this.ImageType = EImageType.Float;
            }
        }

        /// <summary>
        /// Gets or sets C# 用 0/1 バイナリ値画像データ.
        /// </summary>
        public byte[] BinaryData
        {
            get
            {
                return this.binaryData;
            }

            set
            {
                this.binaryData = value;
                this.ImageType = EImageType.Binary;
            }
        }

        /// <summary>
        /// Gets or sets C# 用 0/1 バイナリ値画像データ.
        /// </summary>
        public BitArray BinaryDataBA
        {
            get
            {
                return this.binaryDataBA;
            }

            set
            {
                // Unlike the other setters, this one leaves ImageType unchanged.
                this.binaryDataBA = value;
            }
        }

        /// <summary>
        /// Gets or sets the ラベリングデータ.
        /// </summary>
        public YRegions LabelData
        {
            get
            {
                return this.labelData;
            }

            set
            {
                this.labelData = value;
                // Label data marks the image as Label.
                this.ImageType = EImageType.Label;
            }
        }

        /// <summary>
        /// Always tagged Gray16 whatever the source holds. The data buffer is assigned, not copied.
        /// </summary>
        public static FilteredImage FromYCVImage(YCVImage ycvImage)
        {
            var image = new FilteredImage()
            {
                Width = ycvImage.Width,
                Height = ycvImage.Height,
                Description = ycvImage.Description,
                ImageType = EImageType.Gray16,
                data = ycvImage.data,
            };
            return image;
        }
    }
}
