/*
 * Holds the environment control settings for one file: four header values plus a list of
 * EnvironmentTable entries, one of which becomes SelectedTemperatureTable. CreateInstance and
 * GetXElement map the header values to attributes and each table to a child element. FilePath and
 * the selected table are not written to the XML. After loading, SelectedTemperatureTable must be
 * set, for example by SetDefaultParameter, before any setting property is read, since each of them
 * reads through that table and wraps its raw setting into a display item with caption, name and
 * unit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Welbetor.LS.ICM.Model.Models.ECParam;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;
namespace Welbetor.LS.ICM.Model.Models.ECParam
{
    public class EnvironmentControlParameter : IEnvironmentControlParameterAccessor
    {
        /// <summary>
        /// Backing list for TemperatureTableList; GenDefault, CreateInstance and GetXElement use it
        /// directly and so skip the lazy creation in the property.
        /// </summary>
        private List<EnvironmentTable> temperatureTableList;
        /// <summary>
        /// Starts as an empty lambda, so invoking it with no handlers attached does nothing instead
        /// of throwing on null.
        /// </summary>
        public Action<EnvironmentControlParameter> EnvironmentControlParameterReloaded = arg => { };
        /// <summary>
        /// Creates a throwaway instance only to read the runtime type name, which GetXElement uses
        /// as the element name.
        /// </summary>
        public static string ClassName { get { return new EnvironmentControlParameter().GetType().Name; } }

        /// <summary>
        /// 正則ファイルのパス。保存時はDataRootDirectoryPathからの相対パスにする。
        /// </summary>
        public string FilePath { get; set; }
        public EFormatType FormatType { get; set; }
        public ECoverType CoverType { get; set; }
        public int AttachmentType { get; set; }
        /// <summary>
        /// Compared exactly by EnvironmentControlParameterComparer, while
        /// EnvironmentControlParameterAbstractComparer2 treats 0 and 1 as the same value.
        /// </summary>
        public int EnvironmentControlTableType { get; set; }

        /// <summary>
        /// An unset list reads as a new empty list that is kept, so callers never get null through
        /// this property.
        /// </summary>
        public List<EnvironmentTable> TemperatureTableList
        {
            get
            {
                if(temperatureTableList == null)
                {
                    temperatureTableList = new List<EnvironmentTable>();
                }
                return temperatureTableList;
            }
            set { temperatureTableList = value; }
        }

        /// <summary>
        /// Not part of the XML; it is set by SetDefaultParameter or by the caller, and every
        /// setting property below dereferences it.
        /// </summary>
        public EnvironmentTable SelectedTemperatureTable { get; set; }

        
        /// <summary>
        /// 正則の環境情報を１つしか持たない中間ファイルからのリレートの場合、
        /// その情報をデフォルト値として設定する。
        /// </summary>
        public void SetDefaultParameter()
        {
            // With exactly one table, that table is taken whatever its stage incubation flag.
            if(TemperatureTableList.Count == 1)
            {
                SelectedTemperatureTable = TemperatureTableList.Single();
                return;
            }
            // Otherwise the table whose IsStageIncubationEnabled is unset or false is chosen;
            // Single throws InvalidOperationException when none or more than one match, which
            // includes an empty list. Example: tables flagged true and null pick the null one,
            // while two unset tables throw.
            var temp = this.TemperatureTableList.Where(a => a.IsStageIncubationEnabled == null || (a.IsStageIncubationEnabled.HasValue && !a.IsStageIncubationEnabled.Value));
            SelectedTemperatureTable = temp.Single();
        }

        /// <summary>
        /// Builds a parameter with one table holding a default control board and empty calculator
        /// and estimator lists; SelectedTemperatureTable stays null until SetDefaultParameter takes
        /// that single table or the caller sets it.
        /// </summary>
        public static EnvironmentControlParameter GenDefault()
        {
            var targets = new List<TargetTemperatureCalculator>();
            var estimators = new List<SampleTemperatureEstimator>();
            var table = new EnvironmentTable()
            {
                TemperatureControllerBoard = TemperatureControlBoard.GenDefault(),
                TargetTemperatureCalculatorList= targets,
                SampleTemperatureEstimatorList = estimators
            };
            var tableList = new List<EnvironmentTable>();
            tableList.Add(table);
            return new EnvironmentControlParameter()
            {
                FormatType = EFormatType.Release,
                CoverType = ECoverType.BlueWhite,
                AttachmentType = -1,
                EnvironmentControlTableType = 0,
                temperatureTableList=tableList
            };
        }

        /// <summary>
        /// Reads the shape GetXElement writes. All four header attributes are required: a missing
        /// one makes .Value or the int cast throw, and Enum.Parse throws on an unknown name. Tables
        /// come from children named EnvironmentTable.ClassName, in document order, and no table is
        /// selected here.
        /// </summary>
        public static EnvironmentControlParameter CreateInstance(System.Xml.Linq.XElement element, System.Xml.Linq.XNamespace ns)
        {
            var instance = new EnvironmentControlParameter();
            instance.FormatType = (EFormatType)Enum.Parse(typeof(EFormatType), element.Attribute(ns + XMLUtil.GetName(() => instance.FormatType)).Value);
            instance.CoverType = (ECoverType)Enum.Parse(typeof(ECoverType), element.Attribute(ns + XMLUtil.GetName(() => instance.CoverType)).Value);
            instance.AttachmentType = (int)element.Attribute(ns + XMLUtil.GetName(() => instance.AttachmentType));
            instance.EnvironmentControlTableType = (int)element.Attribute(ns + XMLUtil.GetName(() => instance.EnvironmentControlTableType));

            var tempList = element.Elements(ns + EnvironmentTable.ClassName);
            instance.temperatureTableList = EnvironmentTable.CreateInstances(tempList, ns);
            return instance;
        }

        /// <summary>
        /// Writes the header values as attributes in ns and each table as a child in list order;
        /// enums are written by name, the form Enum.Parse expects when reading back.
        /// </summary>
        public System.Xml.Linq.XElement GetXElement(System.Xml.Linq.XNamespace ns)
        {
            var element = new System.Xml.Linq.XElement(ns + ClassName);
            element.SetAttributeValue(System.Xml.Linq.XNamespace.Xmlns + EnvironmentControlSchemaBase.Default_Namespace_Prefix, EnvironmentControlSchemaBase.Default_Namespace);
            element.SetAttributeValue(ns + XMLUtil.GetName(() => this.FormatType), this.FormatType);
            element.SetAttributeValue(ns + XMLUtil.GetName(() => this.CoverType), this.CoverType);
            element.SetAttributeValue(ns + XMLUtil.GetName(() => this.AttachmentType), this.AttachmentType);
            element.SetAttributeValue(ns + XMLUtil.GetName(() => this.EnvironmentControlTableType), this.EnvironmentControlTableType);
            foreach(var tempTable in this.temperatureTableList)
            {
                element.Add(tempTable.GetXElement(ns));
            }
            return element;
        }

        //---------------------------
        //以下 setter/getter
        //---------------------------
        public BoolSettingItemBase IsTemperatureControlEnabled
        {
            get
            {
                // Each setting property converts the selected table's raw setting with its
                // ConvertTo method and then replaces the Attribute, so the caption, name and unit
                // shown come from here rather than from the table.
                var retval = this.SelectedTemperatureTable.IsTemperatureControlEnabled.ConvertToBoolSettingItemBase();
                retval.Attribute = new ItemAttr() { Caption = "Temperature Control" };
                return retval;
            }
        }
        public NumericSettingItemBase<decimal> ChamberTemperature_degree
        {
            get
            {
                var retval = this.SelectedTemperatureTable.SettingChamberTemperature_degree.ConvertToNumericSettingItemBase();
                // Both flags must hold for the chamber label; every other case gets the microscope
                // label. Example: a chamber mounted with temperature control off yields Name
                // MicroscopeTemperature and caption Microscope Temperature.
                if(this.SelectedTemperatureTable.IsChamberMounted && this.SelectedTemperatureTable.IsTemperatureControlEnabled.Value)
                {
                    retval.Attribute = new ItemAttr() { Name = "ChamberTemperature", Caption = "Chamber Temperature", Unit = "℃" };
                }
                else
                {
                    retval.Attribute = new ItemAttr() { Name = "MicroscopeTemperature", Caption = "Microscope Temperature", Unit = "℃" };
                }
                return retval;
            }
        }
        public BoolSettingItemBase IsCO2ControlEnabled
        {
            get
            {
                var retval = this.SelectedTemperatureTable.IsCO2ControlEnabled.ConvertToBoolSettingItemBase();
                // The caption embeds GasMixerInfo.PRODUCT in parentheses.
                retval.Attribute = new ItemAttr() { Caption = string.Format("CO2 Control ({0})", GasMixerInfo.PRODUCT) };
                return retval;
            }
        }
        public BoolSettingItemBase IsFlowControlEnabled
        {
            get
            {
                var retval = this.SelectedTemperatureTable.IsFlowControlEnabled.ConvertToBoolSettingItemBase();
                retval.Attribute = new ItemAttr() { Caption = "Flow Control" };
                return retval;
            }
        }
        public NumericSettingItemBase<decimal> CO2Concentration_percent
        {
            get
            {
                var retval = this.SelectedTemperatureTable.SettingCO2Concentration_percent.ConvertToNumericSettingItemBase();
                retval.Attribute = new ItemAttr() { Name = "CO2Concentration_percent", Caption = "CO2 Concentration", Unit = "%" };
                return retval;
            }
        }
        public NumericSettingItemBase<decimal> CO2Gasflow_mlPerMin
        {
            get
            {
                var retval = this.SelectedTemperatureTable.SettingCO2Gasflow_mlPerMin.ConvertToNumericSettingItemBase();
                retval.Attribute = new ItemAttr() { Name = "CO2GasFlow_mlmin_setting", Caption = "CO2 Gasflow", Unit = "ml/min" };
                return retval;
            }
        }
        //温度可変
        public bool IsVariableTemperatureSettingEnabled
        {
            get { return this.SelectedTemperatureTable.IsVariableTemperatureSettingEnabled; }
        }
        public bool IsChamberMounted
        {
            get { return this.SelectedTemperatureTable.IsChamberMounted; }
        }
        public bool IsTubePumpMounted
        {
            get { return this.SelectedTemperatureTable.IsTubePumpMounted; }
        }
        public ETubePumpType TubePumpType
        {
            get
            {
                if(this.SelectedTemperatureTable.TubePumpType.HasValue)
                {
                    return this.SelectedTemperatureTable.TubePumpType.Value;
                }
                // An unset pump type reads as Welbetor.
                return ETubePumpType.Welbetor;
            }
        }
        public BoolSettingItemBase IsWaterSupplyEnabled
        {
            get
            {
                var retval = this.SelectedTemperatureTable.IsWaterSupplyEnabled.ConvertToBoolSettingItemBase();
                retval.Attribute = new ItemAttr() { Caption = "Water Supply" };
                return retval;
            }
        }
        //extra
        public bool IsWaterSupplySelectionEnabled
        {
            get
            {
                // An unset flag in the table reads as false.
                if(this.SelectedTemperatureTable.IsWaterSupplySelectionEnabled.HasValue)
                {
                    return this.SelectedTemperatureTable.IsWaterSupplySelectionEnabled.Value;
                }
                return false;
            }
        }
        /// <summary>
        /// The environment tables do not say whether the CO2 flow control is shown.
        /// </summary>
        public bool? IsCO2FlowControlVisible => null;

        public string CurrentTemperatureCaption
        {
            get
            {
                // Takes the first word of the temperature caption and appends a colon, giving
                // Chamber : or Microscope : depending on the label chosen in
                // ChamberTemperature_degree.
                return this.ChamberTemperature_degree.Attribute.Caption.Split(' ').First() + " :";
            }
        }

        /// <summary>
        /// Overwrites dst's value, default, maximum, minimum and attribute with those of src; no
        /// state of this instance is used.
        /// </summary>
        public void CopyNumeriSettingItem(NumericSettingItemBase<decimal> dst, NumericSettingItemBase<decimal> src)
        {
            dst.Value = src.Value;
            dst.Default = src.Default;
            dst.Maximum = src.Maximum;
            dst.Minimum = src.Minimum;
            dst.Attribute = src.Attribute;
        }

        /// <summary>
        /// Same as CopyNumeriSettingItem but for on/off items, copying only value, default and
        /// attribute.
        /// </summary>
        public void CopyBoolSettingItem(BoolSettingItemBase dst, BoolSettingItemBase src)
        {
            dst.Value = src.Value;
            dst.Default = src.Default;
            dst.Attribute = src.Attribute;
        }
    }
}
