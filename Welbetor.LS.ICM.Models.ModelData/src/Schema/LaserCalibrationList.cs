/*
 * Stores per-laser power calibration settings, keyed by string, as a dictionary that loads from
 * and saves to an XML file. GetElement writes a StructVersion attribute, a FileInformation child
 * and one LaserCalibration element per entry, with the key as an attribute and the setting as a
 * child, and SetValuesFromXElement reverses that. Save stamps FileInformation before writing.
 * GenDefault_ICM builds four entries from a ratio that GetLaserCalibrationRatio picks per camera.
 * TrimmingParameterLimit checks and clamps stitch parameters against optional flags and maximum X
 * and Y widths.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.IO;
using System.ComponentModel.DataAnnotations;
using System.Windows;
using System.Windows.Input;

using Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    [Serializable]
    /// <summary>
    /// LaserCalibrationList.xml
    /// </summary>
    public class LaserCalibrationList : Dictionary<string, PowerCalibrationSetting>
    {
        /// <summary>
        /// Version of the XML layout, written as the StructVersion attribute. It is kept apart from
        /// Current_Version, which goes into FileInformation.Version.
        /// </summary>
        private const string Struct_Version = "1.0";
        public const string Current_Version = "2.0";
        public const string Element_Name = "LaserCalibrationList";
        public const string Laser_Calibration_Element_Name = "LaserCalibration";
        public const string Laser_Key_Attribute_Name = "Key";
        public const string File_Name = "LaserCalibrationList.xml";

        private string structVersion;
        public string StructVersion { get { return this.structVersion; } set { this.structVersion = value; } }

        /// <summary>
        /// Null until a read or GenDefault_ICM sets it, and Save and GetElement both need it set.
        /// </summary>
        private FileInformation fileInformation;
        public FileInformation FileInformation { get { return this.fileInformation; } set { this.fileInformation = value; } }



        /// <summary>
        /// A new list starts at the layout version. A later read replaces it with the attribute
        /// value, which is null when the attribute is absent.
        /// </summary>
        public LaserCalibrationList()
            : base()
        {
            StructVersion = Struct_Version;
        }


        /// <summary>
        /// レーザー制御デバイスの比率を取得する
        /// </summary>
        public static decimal GetLaserCalibrationRatio(CameraName cameraName)
        {
            // CV8000 yields 0.8 and every other camera name keeps 1.0.
            decimal laserCalibrationRatio = 1.0M;
            switch (cameraName)
            {
                case CameraName.CV8000:
                    laserCalibrationRatio = 0.8M;
                    break;
                default:
                    break;
            }
            return laserCalibrationRatio;
        }
        #region I/O
        public static LaserCalibrationList Load(string path)
        {
            // Builds a fresh list from the parsed element, so entries are never merged into an
            // existing list.
            return GetInstance(ICMSchemaUtil.Load(path));
        }

        public void Save(string path)
        {
            // Creation stamps are set only when no file exists at path yet, so overwriting keeps
            // the loaded CreateTime and CreateUser.
            if (!File.Exists(path))
            {
                this.FileInformation.CreateTime = DateTimeOffset.Now;
                this.FileInformation.CreateUser = Environment.UserName;
            }
            this.FileInformation.LastUpdateTime = DateTimeOffset.Now;
            this.FileInformation.LastUpdateUser = Environment.UserName;


            // The update stamps are set before GetElement runs, so the written FileInformation
            // carries them.
            ICMSchemaUtil.Save(path, GetElement(), null);
        }

        public static LaserCalibrationList GetInstance(XElement element)
        {
            LaserCalibrationList instance = new LaserCalibrationList();
            instance.SetValuesFromXElement(element, ICMSchemaUtil.NS);
            return instance;
        }

        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement root = new XElement(ns + Element_Name);
            root.SetAttributeValue(ns + "StructVersion", StructVersion);
            root.Add(this.FileInformation.GetElement("FileInformation"));
            // Entries are written in dictionary enumeration order, one LaserCalibration element
            // each.
            foreach (var laserCalibration in this)
            {
                XElement e = new XElement(ns + Laser_Calibration_Element_Name);
                e.SetAttributeValue(ns + Laser_Key_Attribute_Name, laserCalibration.Key);
                e.Add(laserCalibration.Value.GetElement());
                root.Add(e);
            }

            return root;
        }

        private void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            StructVersion = (string)element.Attribute(ns + "StructVersion");
            this.FileInformation = FileInformation.GetInstance(element.Element(ns + "FileInformation"));
            foreach (var laserCalibrationElement in element.Elements(ns + Laser_Calibration_Element_Name))
            {
                string key = (string)laserCalibrationElement.Attribute(ns + Laser_Key_Attribute_Name);
                // For a save and load round trip, the element that
                // PowerCalibrationSetting.GetElement writes must carry this child name.
                PowerCalibrationSetting laserCalibration = PowerCalibrationSetting.GetInstance(laserCalibrationElement.Element(ns + "PowerCalibrationSetting"));
                // Dictionary.Add throws on a key already read, so duplicate Key attributes make
                // the load fail. A missing Key attribute casts to null, which Add also rejects.
                Add(key, laserCalibration);
            }
        }
        #endregion

        public static LaserCalibrationList GenDefault_ICM(decimal ratio = 1.0m)
        {
            var value = new LaserCalibrationList()
            {
                StructVersion = Struct_Version
            };
            // FileInformation gets Current_Version and a creation stamp, while the last-update
            // values are filled only by Save.
            value.FileInformation = new FileInformation()
            {
                Name = Element_Name,
                Version = Current_Version,
                CreateTime = DateTimeOffset.Now,
                CreateUser = "Welbetor",
            };
            // Keys come from the default laser names, so the four names must differ or Add throws.
            // The same ratio goes to every setting, e.g. passing
            // GetLaserCalibrationRatio(CameraName.CV8000) gives 0.8 to all four.
            value.Add(Laser.GenDefault_405nm().Name, PowerCalibrationSetting.GenDefault_405nm(ratio));
            value.Add(Laser.GenDefault_488nm().Name, PowerCalibrationSetting.GenDefault_488nm(ratio));
            value.Add(Laser.GenDefault_561nm().Name, PowerCalibrationSetting.GenDefault_561nm(ratio));
            value.Add(Laser.GenDefault_640nm().Name, PowerCalibrationSetting.GenDefault_640nm(ratio));

            return value;
        }

        public static LaserCalibrationList GenDefault_CV1000(decimal ratio = 1.0m)
        {
            return null;
        }
    }

    /// <summary>
    /// A null IsStitch or IsWritingStitchedImage leaves that flag unconstrained, while MaxNaX and
    /// MaxNaY are always enforced and start at 100.
    /// </summary>
    public class TrimmingParameterLimit
    {
        #region Properties

        private decimal maxNaX = 100;
        private decimal maxNaY = 100;
        private bool? isStitch = null;
        public bool? IsStitch { get => isStitch; set => isStitch = value; }

        private bool? isWritingStitchedImage = null;
        public bool? IsWritingStitchedImage { get => isWritingStitchedImage; set => isWritingStitchedImage = value; }
        public decimal MaxNaX { get => maxNaX; set => maxNaX = value; }
        public decimal MaxNaY { get => maxNaY; set => maxNaY = value; }

        #endregion

        #region Public Method

        /// <summary>
        /// トリミングパラメータが制限の範囲内か確認する
        /// </summary>
        /// <param name="stitchParameter">確認するトリミングパラメータ</param>
        /// <returns>制限の範囲内の場合は true、それ以外は false。</returns>
        public bool CheckTrimmingParameter(StitchParameter stitchParameter)
        {
            // 出力タイプで指定されている場合は、指定されたトリミングパラメータかどうかを確認する。
            if (IsStitch.HasValue && stitchParameter.IsStitchEnabled != IsStitch.Value)
                return false;

            // 出力タイプで指定されている場合は、指定されたトリミングパラメータかどうかを確認する。
            if (IsWritingStitchedImage.HasValue && stitchParameter.IsWritingStitchedImageEnabled != IsWritingStitchedImage.Value)
                return false;

            // X幅、Y幅がリミット値以下かどうかを確認する。
            if (stitchParameter.NaX > MaxNaX || stitchParameter.NaY > MaxNaY)
                return false;

            // Reached only when every set flag matches and both widths are at most their limits.
            // Equality passes, e.g. NaX 99 with MaxNaX 99 is in range while 100 is not.
            return true;
        }

        /// <summary>
        /// トリミングパラメータを制限に合わせて変更する
        /// </summary>
        /// <param name="stitchParameter">変更するトリミングパラメータ</param>
        public void ChangeTrimmingParameter(ref StitchParameter stitchParameter)
        {
            // 出力タイプで指定されている場合は、指定されたトリミングパラメータになるように変更する。
            if (IsStitch.HasValue)
                stitchParameter.IsStitchEnabled = IsStitch.Value;

            // 出力ファイル名で指定されている場合は、指定されたトリミングパラメータになるように変更する。
            if (IsWritingStitchedImage.HasValue)
                stitchParameter.IsWritingStitchedImageEnabled = IsWritingStitchedImage.Value;

            // X幅、Y幅がリミット値になるように変更する。
            if (stitchParameter.NaX > MaxNaX)
                stitchParameter.NaX = MaxNaX;

            // Each width is clamped on its own, e.g. limits of 99 with NaX 120 and NaY 50 leave
            // NaX 99 and NaY 50.
            if (stitchParameter.NaY > MaxNaY)
                stitchParameter.NaY = MaxNaY;
        }

        #endregion

        #region I/O

        public static TrimmingParameterLimit GetInstance(XElement element)
        {
            TrimmingParameterLimit instance = new TrimmingParameterLimit();
            instance.SetValuesFromXElement(element, ICMSchemaUtil.NS);
            return instance;
        }

        /// <summary>
        /// Unset flags are left out as attributes, so SetValuesFromXElement keeps them null and a
        /// null flag survives a round trip.
        /// </summary>
        public XElement GetElement(string name)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + name);

            // 値があるパラメータのみ追加する。
            if (IsStitch.HasValue)
                element.SetAttributeValue(ns + "IsStitch", IsStitch);

            if (IsWritingStitchedImage.HasValue)
                element.SetAttributeValue(ns + "IsWritingStitchedImage", IsWritingStitchedImage);

            element.SetAttributeValue(ns + "MaxNaX", MaxNaX);
            element.SetAttributeValue(ns + "MaxNaY", MaxNaY);

            return element;
        }

        private void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            var xelem = element.Attribute(ns + "IsStitch");
            if (xelem != null)
                IsStitch = (bool?)xelem;

            xelem = element.Attribute(ns + "IsWritingStitchedImage");
            if (xelem != null)
                IsWritingStitchedImage = (bool?)xelem;

            // The two limits are required, because a missing MaxNaX or MaxNaY attribute makes the
            // decimal cast throw.
            MaxNaX = (decimal)element.Attribute(ns + "MaxNaX");
            MaxNaY = (decimal)element.Attribute(ns + "MaxNaY");
        }

        /// <summary>
        /// Requires stitching on, leaves the stitched-image writing flag unconstrained, and lowers
        /// both width limits from 100 to 99.
        /// </summary>
        public static TrimmingParameterLimit GenDefaultOfGeometryCorrection()
        {
            var value = new TrimmingParameterLimit()
            {
                IsStitch = true,
                MaxNaX = 99,
                MaxNaY = 99,
            };

            return value;
        }

        #endregion
    }
}
