/*
 * Camera settings are kept as a Parameter that holds file information, a specification and a
 * property set, and converts to and from an XElement. ParameterParser<T> loads that structure from
 * the camera's ini file path. When loading fails or the stored file version differs from
 * FixedFileVersion, it builds a new one from the camera defaults and saves it. The result is
 * cached per CameraParameter, and on every call its specification and property are written back
 * onto that camera.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Linq;

using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using CameraProviderItems = Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.Camera
{
    public class Parameter
    {
        public string StructVersion { get; set; }

        /// <summary>
        /// 固定版バージョンの割当
        /// </summary>
        [XmlIgnore()]
        public virtual string FixedStructVersion { get; set; } = "1.0";

        public CameraBaseSpecification CameraBaseSpecification { get; set; }
        public CameraBaseProperty CameraBaseProperty { get; set; }

        /// <summary>
        /// FileInformation starts non-null so SetElement can fill it directly, while
        /// CameraBaseSpecification and CameraBaseProperty start null and must be set before
        /// GetElement is called.
        /// </summary>
        public FileInformation FileInformation { get; set; } = new FileInformation();
        /// <summary>
        /// XElementに変換すること
        /// </summary>
        /// <returns></returns>
        public virtual XElement GetElement()
        {
            XNamespace nn = ICMSchemaUtil.NS;
            // The root element takes the runtime type name, so a derived class writes an element
            // named after itself.
            XElement parameter = new XElement(nn + GetType().Name);

            parameter.SetAttributeValue(nn + "StructVersion", StructVersion);

            // Called with no name, FileInformation is written as an element named FileInformation
            // in the schema namespace, which is the name SetElement looks up.
            parameter.Add(FileInformation.GetElement());

            // SetElement reads these back under the names CameraBaseSpecification and
            // CameraBaseProperty, so the elements written here must carry those names for a round
            // trip to work.
            parameter.Add(CameraBaseSpecification.GetElement(nn));
            parameter.Add(CameraBaseProperty.GetElement(nn));

            return parameter;
        }

        /// <summary>
        /// XElementから初期化すること
        /// </summary>
        /// <param name="element"></param>
        public virtual void SetElement(XElement element)
        {
            XNamespace nn = ICMSchemaUtil.NS;

            // The explicit string cast gives null when the attribute is missing, so no exception
            // is thrown.
            this.StructVersion = (string)element.Attribute(nn +"StructVersion");

            // A missing FileInformation element becomes a null argument, which SetElement ignores.
            // Version then stays null and the parser treats the file as outdated.
            this.FileInformation.SetElement(element.Element(nn + "FileInformation"));

            this.CameraBaseSpecification = CameraBaseSpecification.GetInstance(element.Element(nn + "CameraBaseSpecification"), nn);
            this.CameraBaseProperty = CameraBaseProperty.GetInstance(element.Element(nn + "CameraBaseProperty"), nn);
        }

        /// <summary>
        /// 最新のファイルバージョンは、FixedFileVersion内の値を参照すること
        /// 派生して使用する際には、上書きして利用すること
        /// </summary>
        [XmlIgnore()]
        public virtual string FixedFileVersion { get; set; } = FIXED_FILE_VERSION;

        // 日付であると明確に分かる書式で保存すること yyyy-mm-dd(西暦対応 1000年単位で過不足ない 月日は0埋めすること)

        /// <summary>
        /// フォーマットバージョン
        /// </summary>
        const string FIXED_FILE_VERSION = "2019-05-01";
    }


    public class FileInformation : ElementsConvertible
    {
        public CameraProviderItems.CameraName Name { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// The default creation time is the local time at construction, with milliseconds and the
        /// UTC offset.
        /// </summary>
        public string CreateTime { get; set; } = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz");
        public string CreateUser { get; set; } = "";
    }


    /// <summary>
    /// 上位への返却するカメラの情報をXML情報と変換するための補助クラス
    /// 処理を共通化するため、あえてジェネリックを利用してプロパティ毎に実装しているので、理解が難しい。
    /// </summary>
    public class ParameterParser<T> where T : Parameter, new()
    {
        /// <summary>
        /// The last CameraParameter and its loaded structure together act as a one-entry cache.
        /// </summary>
        protected CameraParameter _cameraparameter;

        protected T _structure;
        /// <summary>
        /// 必要な変数を初期化する
        /// </summary>
        /// <param name="cameraparameter"></param>
        /// <returns></returns>
        public T Initialize(CameraParameter cameraparameter)
        {
            // The file is read only when nothing is cached or a different cameraparameter is
            // passed than last time; otherwise the cached instance is reused.
            if ( _structure == null || _cameraparameter != cameraparameter)
            {
                // 保存されている情報を読み込む
                this._structure = Load(cameraparameter.Camera.CamIniFile);

                // FixedFileVersionと一致している場合にはそのまま、合致していない場合には再生成する
                if (this._structure == null || _structure.FileInformation.Version != this._structure.FixedFileVersion)
                {
                    // 上位IFから情報を入手する
                    this._structure = new T();
                    // Defaults come from the camera's SpecDefault and PropertyDefault and are
                    // saved right away, so the next load matches the version.
                    SyncDefaultParameter(this._structure, cameraparameter);

                    // 保存する処理
                    Save(cameraparameter.Camera.CamIniFile, _structure);
                }

                this._cameraparameter = cameraparameter;
            }

            // This runs on every call, including cache hits, so Camera.Spec and Camera.Property
            // always point at the cached structure's objects.
            cameraparameter.Camera.Spec = this._structure.CameraBaseSpecification;
            cameraparameter.Camera.Property = this._structure.CameraBaseProperty;


            return _structure;
        }

        protected void SyncDefaultParameter(T parameter, CameraParameter cameraparameter)
        {
            parameter.StructVersion = parameter.FixedStructVersion;
            // A new FileInformation is created, so CreateTime becomes the time of this
            // regeneration and CreateUser is empty.
            parameter.FileInformation = new FileInformation()
            {
                Version = parameter.FixedFileVersion,

                Name = cameraparameter.Camera.Name,
            };

            parameter.CameraBaseSpecification = cameraparameter.Camera.SpecDefault;
            parameter.CameraBaseProperty = cameraparameter.Camera.PropertyDefault;
        }




        public T Load(string path)
        {
            try
            {
                // A fresh instance is used for each load, so a failure part-way through never
                // changes the cached structure.
                var newInstance = new T();
                newInstance.SetElement(ICMSchemaUtil.Load(path));
                return newInstance;
            }
            catch (Exception e)
            {
                // 存在しなかった場合や不正だった場合、、いずれの場合もnull参照を格納する
                System.Diagnostics.Trace.WriteLine( typeof(T).Name + " load error:" +  e.Message);
                // Both a load failure and a SetElement failure end here, and the null tells
                // Initialize to regenerate.
                return null;
            }
        }

        public void Save(string path, T instance)
        {
            // Exceptions from Save are not caught and propagate out of Initialize.
            ICMSchemaUtil.Save(path, instance.GetElement());
        }
    }
}
