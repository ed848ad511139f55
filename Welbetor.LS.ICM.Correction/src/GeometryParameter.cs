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

        /// <summary>
        /// Order is kept from the file and from adding, and both lookups take the first match, so
        /// an earlier entry wins over a later one with the same key.
        /// </summary>
        private readonly List<AffineParameter> parameters;

        /// <summary>
        /// パラメータの無いファイル(アフィン校正で初めて作る時)
        /// </summary>
        public GeometryParameter()
        {
            this.parameters = new List<AffineParameter>();
        }

        /// <summary>
        /// ファイルから読む
        /// </summary>
        public GeometryParameter(string path)
        {
            // Only child elements named AffineParameter are read and others are ignored. A bad
            // entry throws, so no object is made.
            this.parameters = XElement.Load(path).Elements(nameof(AffineParameter)).Select(AffineParameter.GetInstance).ToList();
        }

        /// <summary>
        /// ファイルに書く(フォルダが無ければ作る)
        /// </summary>
        public void Save(string path)
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            new XElement(nameof(GeometryParameter), this.parameters.Select(p => p.GetElement())).Save(path);
        }

        /// <summary>
        /// カメラ番号(像分割の番号)、観察法、対物レンズ、蛍光フィルタの組み合わせのパラメータを書き換える(無ければ加える)。
        /// matrix は 2 行 3 列を行の順に 6 つ、空なら単位行列(移さない)。
        /// </summary>
        public void UpdateAffineParameterFromName(int cameraNumber, string methodName, int lensBitValue, string lensName, decimal magnification,
            int emissionNumber, string emissionName, bool use, params double[] matrix)
        {
            // This key includes the method name but GetAffineParameter's does not; entries that
            // differ only in method name are kept apart here, yet only the first of them is found
            // there.
            var parameter = this.parameters.FirstOrDefault(p => p.CameraNumber == cameraNumber && p.MethodName == methodName && p.LensName == lensName && p.EmissionName == emissionName);
            if (parameter == null)
            {
                // A new entry goes to the end of the list, so GetAffineParameter finds it only if
                // no earlier entry has the same camera, lens and emission.
                parameter = new AffineParameter { CameraNumber = cameraNumber, MethodName = methodName, LensName = lensName, EmissionName = emissionName };
                this.parameters.Add(parameter);
            }
            parameter.LensBitValue = lensBitValue;
            parameter.Magnification = magnification;
            parameter.EmissionNumber = emissionNumber;
            parameter.Use = use;
            // Any length other than six, not only empty, gives the identity; a seven-value array
            // is not cut down to six.
            parameter.Matrix = matrix.Length == 6
                ? new double[,] { { matrix[0], matrix[1], matrix[2] }, { matrix[3], matrix[4], matrix[5] } }
                : new double[,] { { 1, 0, 0 }, { 0, 1, 0 } };
        }

        /// <summary>
        /// カメラ番号、対物レンズ名、蛍光フィルタ名が一致するパラメータ(無ければ null)
        /// </summary>
        public AffineParameter GetAffineParameter(int cameraNumber, string lensName, string emissionName)
        {
            // Names compare as plain strings, so null and empty are different keys, and a null
            // name that is saved and reloaded comes back empty.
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

        /// <summary>観察法(アフィン校正が書く。無ければ null)</summary>
        public string MethodName { get; set; }

        public int LensBitValue { get; set; }

        public decimal Magnification { get; set; }

        public int EmissionNumber { get; set; }

        /// <summary>補正に使うか</summary>
        public bool Use { get; set; }

        /// <summary>ビニング 1 の行列(出力画素から入力画素を求める)</summary>
        public double[,] Matrix { get; set; } = { { 1, 0, 0 }, { 0, 1, 0 } };

        /// <summary>
        /// ビニングした画像に使う行列。平行移動の項だけがビニングで割られる(例: ビニング 2 で 4 画素は 2 画素)。
        /// </summary>
        public List<double[,]> GetBinningMatrix(int binning)
        {
            // Cloned so that scaling the offsets never changes Matrix. The linear terms stay as
            // they are because input and output pixels shrink by the same factor.
            var m = (double[,])this.Matrix.Clone();
            // Binning must not be zero, which makes the offsets infinite or NaN. Example: offset
            // 4.0 becomes 2.0 with binning 2 and 1.333 with binning 3.
            m[0, 2] /= binning;
            m[1, 2] /= binning;
            // A list with one matrix, so 0 is the only index Convert can be given for it.
            return new List<double[,]> { m };
        }

        /// <summary>
        /// 要素から読む(Matrix 属性は 6 つの数を行ごとに空白で区切る)
        /// </summary>
        public static AffineParameter GetInstance(XElement element)
        {
            // Parsed with the invariant culture to match GetElement. A missing Matrix attribute or
            // fewer than six values throws; extra values are ignored.
            double[] values = ((string)element.Attribute(nameof(Matrix))).Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            // CameraNumber and Use are required and throw when absent; lens bit, magnification and
            // emission number default to 0 and the method name to null.
            return new AffineParameter
            {
                CameraNumber = (int)element.Attribute(nameof(CameraNumber)),
                LensName = (string)element.Attribute(nameof(LensName)),
                EmissionName = (string)element.Attribute(nameof(EmissionName)),
                Use = (bool)element.Attribute(nameof(Use)),
                Matrix = new double[,] { { values[0], values[1], values[2] }, { values[3], values[4], values[5] } },
                MethodName = (string)element.Attribute(nameof(MethodName)),
                LensBitValue = (int?)element.Attribute(nameof(LensBitValue)) ?? 0,
                Magnification = (decimal?)element.Attribute(nameof(Magnification)) ?? 0,
                EmissionNumber = (int?)element.Attribute(nameof(EmissionNumber)) ?? 0,
            };
        }

        /// <summary>
        /// 要素に書く(GetInstance が読む形)
        /// </summary>
        public XElement GetElement()
        {
            var m = this.Matrix;
            // "R" with the invariant culture writes each double so it parses back to the same
            // value, with a dot as decimal point.
            string matrix = string.Join(" ", new[] { m[0, 0], m[0, 1], m[0, 2], m[1, 0], m[1, 1], m[1, 2] }.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
            // Null lens and emission names are written as empty strings, so after reload they no
            // longer equal null in lookups.
            var element = new XElement(nameof(AffineParameter),
                new XAttribute(nameof(CameraNumber), this.CameraNumber),
                new XAttribute(nameof(LensName), this.LensName ?? ""),
                new XAttribute(nameof(EmissionName), this.EmissionName ?? ""),
                new XAttribute(nameof(Use), this.Use),
                new XAttribute(nameof(Matrix), matrix),
                new XAttribute(nameof(LensBitValue), this.LensBitValue),
                new XAttribute(nameof(Magnification), this.Magnification),
                new XAttribute(nameof(EmissionNumber), this.EmissionNumber));
            // Leaving the attribute out when null lets GetInstance read it back as null rather
            // than as an empty string.
            if (this.MethodName != null)
            {
                element.Add(new XAttribute(nameof(MethodName), this.MethodName));
            }
            return element;
        }
    }
}
