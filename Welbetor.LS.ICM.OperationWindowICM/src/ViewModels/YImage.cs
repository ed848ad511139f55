/*
 * A YCVImage subclass that owns an unmanaged pixel buffer from Marshal.AllocHGlobal, sized height
 * × stride, for U8, U16, I32 or F32 pixels. InitImage frees any previous buffer through
 * Dispose_Main before allocating a new one, and picks the per-type reader the indexer uses to
 * return a pixel as a double. Clone and the YCVImage constructor copy pixel bytes into a fresh
 * buffer, while GetYCVImage passes this buffer's address to the new YCVImage. Dispose and the
 * finalizer free the buffer and zero the size fields, after which the indexer throws.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.LocalizeResource.Properties;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class YImage:YCVImage,IDisposable, ICloneable {
        /// <summary>
        /// ピクセルサイズ一覧
        /// (ピクセル数アップデートの恐れあり)
        /// </summary>
        internal static Dictionary<ImageType, int> ImageTypeOfPixelSize = new Dictionary<ImageType, int> {
            { ImageType.U8, 1},
            { ImageType.U16, 2},
            { ImageType.I32, 4},
            { ImageType.F32, 4}
        };

        /// <summary>
        /// 画像のポインタをアドレスから画像のタイプに合わせた値で返す
        /// (ピクセル数アップデートの恐れあり)
        /// </summary>
        unsafe private static Dictionary<ImageType, Func<YImage, int, int, double>> GetPoinerValueDic =
            new Dictionary<ImageType, Func<YImage, int, int, double>> {
                { ImageType.U8 , (image, x, y) => (*(byte*)(image.pointer + y * image.Stride + x))},
                { ImageType.U16, (image, x, y) => (*(ushort*)(image.pointer + y * image.Stride + x*2 ))},
                { ImageType.I32, (image, x, y) => (*(int*)(image.pointer + y * image.Stride + x*4))},
                { ImageType.F32, (image, x, y) => (*(float*)(image.pointer + y * image.Stride + x*4))}
            };

        /// <summary>
        /// C++で書いてあるメモリコピー
        /// 高速でメモリコピーを行う
        /// ushortの型配列に対して使用する場合は
        /// Length に (配列数)*2　を設定しなければならない
        /// </summary>
        /// <param name="Destination"> 出力先のアドレスIntPtr型 </param>
        /// <param name="Source"> 出力元のushort配列</param>
        /// <param name="Length"> コピーする大きさ byte単位</param>
        [DllImport("Kernel32.dll", EntryPoint = "RtlMoveMemory")]
        internal static extern void CopyMemory(IntPtr Destination, ushort[] Source, int Length);

        //ポインタ変数
        private unsafe byte* pointer;
        //ポインタから引数に与えたXYと型情報から特定の値を取ってくるメソッド
        private Func<YImage, int, int, double> GetImageFunc;

        /// <summary>
        /// Leaves ImageData at zero until InitImage is called; Clone relies on this.
        /// </summary>
        public YImage() { }
        public YImage(ImageType type, int width, int height) {
            InitImage(type, width, height);            
        }

        /// <summary>
        /// Always U16, copying DataSize = width × 2 × height bytes from ycv.Data. For example, 640
        /// × 480 copies 614400 bytes.
        /// </summary>
        public YImage(YCVImage ycv) {
            InitImage(ImageType.U16, ycv.Width, ycv.Height);
            CopyMemory(ImageData, ycv.Data, DataSize);
        }

        /// <summary>
        /// DataSizeサイズ画像を初期化し 画像の形式 Type　幅　Width , 高さ Height 指定が可能
        /// </summary>
        /// <param name="type"> 画像の形式　ImageType</param>
        /// <param name="width"> 画像の幅</param>
        /// <param name="height"> 画像の高さ</param>
        public virtual void InitImage(ImageType type, int width, int height) {
            // The stride is packed with no row padding: width × pixel size, so an F32 image 100
            // pixels wide gets a stride of 400.
            InitImage(type, width, height, width * ImageTypeOfPixelSize[type]);
        }

        /// <summary>
        /// DataSizeサイズ画像を初期化し　画像の形式 Type　幅　Width , 高さ Height ,一行ごとののバイト数　を指定する
        /// </summary>
        /// <param name="type"> 画像の形式　ImageType</param>
        /// <param name="width"> 画像の幅</param>
        /// <param name="height"> 画像の高さ</param>
        /// <param name="stride"> 一行ごとののバイト数</param>
        /// <returns></returns>
        unsafe public virtual void InitImage(ImageType type, int width, int height, int stride) {
            //初期化されていたら初期化をDispose
            Dispose_Main();
            //1枚の画像情報をYImageオブジェクトに登録
            Type = type;
            Width = width;
            Height = height;
            Stride = stride;
            DataSize = height * stride;
            ImageData = Marshal.AllocHGlobal(DataSize);
            pointer = (byte*)ImageData.ToPointer();
            // Type must be one of the four keys in the tables; any other value throws on the
            // lookups.
            GetImageFunc = GetPoinerValueDic[Type];
        }

        /// <summary>
        /// The finalizer frees the unmanaged buffer if Dispose was never called.
        /// </summary>
        ~YImage() {
            Dispose();
        }

        /// <summary>
        /// ピクセルの切り替え
        /// </summary>
        public ImageType Type { get; set; }
        /// <summary>
        /// 1行の長さ
        /// </summary>
        public virtual int Stride { get; private set; }
        /// <summary>
        /// 画像のデータ容量
        /// </summary>
        public virtual int DataSize { get; private set; }
        /// <summary>
        /// 画像のデータ先頭のアドレス
        /// </summary>
        public virtual IntPtr ImageData { get; private set; }

        /// <summary>
        /// Valid positions are x in 0..Width−1 and y in 0..Height−1; after Dispose the zero Stride
        /// makes every read throw.
        /// </summary>
        public virtual double this[int x, int y] {
            get {
                if(ImageData == IntPtr.Zero || Stride == 0)
                    throw new Exception(Resources.EXEC_DPCparam_NoImage);

                if(x < 0 || x > Width - 1)
                    throw new IndexOutOfRangeException(Resources.EXEC_DPCparam_InvalidParam_x);

                if(y < 0 || y > Height - 1)
                    throw new IndexOutOfRangeException(Resources.EXEC_DPCparam_InvalidParam_y);

                return GetImageFunc(this, x, y);
            }
        }

        public YCVImage GetYCVImage(ImageDescription description = null) {
            var image = new YCVImage(ImageData, Width, Height);
            if(description != null) {
                image.Description = description;
            }

            return image;
        }

        /// <summary>
        /// このオブジェクトと同じ内容の画像のクローンを作る
        /// </summary>
        /// <returns> オブジェクトのクローン</returns>
        unsafe public override object Clone() {
            // The clone has the same type, size and stride, and is filled by copying DataSize
            // bytes one at a time.
            var clone = new YImage();
            clone.InitImage(Type, Width, Height, Stride);

            var from = pointer;
            var to = clone.pointer;
            var fromchkP = pointer + DataSize;
            while(from < fromchkP) {
                *to = *from;
                from++;
                to++;
            }
            return clone;
        }

        public void Dispose() {
            Dispose_Main();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Guarded by a non-zero ImageData, so repeated calls do nothing; Type is left unchanged.
        /// </summary>
        internal void Dispose_Main() {
            if(ImageData != IntPtr.Zero) {
                Marshal.FreeHGlobal(ImageData);
                ImageData = IntPtr.Zero;
                Width = 0;
                Height = 0;
                Stride = 0;
                DataSize = 0;
                GetImageFunc = null;
            }
        }
    }
}
