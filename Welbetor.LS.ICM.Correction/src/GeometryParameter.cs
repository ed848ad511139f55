using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Welbetor.LS.ICM.Correction
{
    /// <summary>
    /// 幾何(色収差)補正のパラメータのファイル(校正フォルダの GeometryParameter.xml)。
    /// カメラ番号、対物レンズ、蛍光フィルタごとにアフィンパラメータを持つ。
    /// </summary>
    public class GeometryParameter
    {
        /// <summary>ファイル名</summary>
        public const string File_Name = "GeometryParameter.xml";

        private readonly List<AffineParameter> parameters;

        /// <summary>
        /// ファイルから読む
        /// </summary>
        public GeometryParameter(string path)
        {
            this.parameters = XElement.Load(path).Elements(nameof(AffineParameter)).Select(AffineParameter.GetInstance).ToList();
        }

        /// <summary>
        /// カメラ番号、対物レンズ名、蛍光フィルタ名が一致するパラメータ(無ければ null)
        /// </summary>
        public AffineParameter GetAffineParameter(int cameraNumber, string lensName, string emissionName)
        {
            return this.parameters.FirstOrDefault(p => p.CameraNumber == cameraNumber && p.LensName == lensName && p.EmissionName == emissionName);
        }
    }

    /// <summary>
    /// 一つの組み合わせのアフィンパラメータ(ビニング 1 の画素で表した 2 行 3 列の行列)
    /// </summary>
    public class AffineParameter
    {
        public int CameraNumber { get; set; }

        public string LensName { get; set; }

        public string EmissionName { get; set; }

        /// <summary>補正に使うか</summary>
        public bool Use { get; set; }

        /// <summary>ビニング 1 の行列(出力画素から入力画素を求める)</summary>
        public double[,] Matrix { get; set; } = { { 1, 0, 0 }, { 0, 1, 0 } };

        /// <summary>
        /// ビニングした画像に使う行列。平行移動の項だけがビニングで割られる(例: ビニング 2 で 4 画素は 2 画素)。
        /// </summary>
        public List<double[,]> GetBinningMatrix(int binning)
        {
            var m = (double[,])this.Matrix.Clone();
            m[0, 2] /= binning;
            m[1, 2] /= binning;
            return new List<double[,]> { m };
        }

        /// <summary>
        /// 要素から読む(Matrix 属性は 6 つの数を行ごとに空白で区切る)
        /// </summary>
        public static AffineParameter GetInstance(XElement element)
        {
            double[] values = ((string)element.Attribute(nameof(Matrix))).Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            return new AffineParameter
            {
                CameraNumber = (int)element.Attribute(nameof(CameraNumber)),
                LensName = (string)element.Attribute(nameof(LensName)),
                EmissionName = (string)element.Attribute(nameof(EmissionName)),
                Use = (bool)element.Attribute(nameof(Use)),
                Matrix = new double[,] { { values[0], values[1], values[2] }, { values[3], values[4], values[5] } },
            };
        }
    }
}
