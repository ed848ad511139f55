/*
 * Models one environment table and maps it to and from an XML element. Every setting object is
 * created on first read when unset, and each on/off or numeric setting then gets a Name from
 * XMLUtil.GetName on its own property; CreateInstance uses those Names to pick matching entries
 * from the parsed child lists. GetXElement writes the same attributes and children, emitting
 * optional attributes only when they have a value, so unset values stay unset after reading back.
 * Two query properties flatten the calculator and estimator lists into selection queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Linq;
using Welbetor.LS.ICM.Model.Models.ECParam;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;
namespace Welbetor.LS.ICM.Model.Models.ECParam
{
    public class EnvironmentTable
    {
        /// <summary>
        /// Backing fields for the lazily created properties below; each stays null until first read
        /// or assignment.
        /// </summary>
        private BoolSetting isTemperatureControlEnabled;
        private NumericSetting settingChamberTemperature_degree;
        private BoolSetting isWaterSupplyEnabled;
        private BoolSetting isCO2ControlEnabled;
        private BoolSetting isFlowControlEnabled;
        private NumericSetting settingCO2Concentration_percent;
        private NumericSetting settingCO2Gasflow_mlPerMin;
        private CO2ConcentrationFormula cO2ConcentrationFormula;
        private TemperatureControlBoard temperatureControllerBoard;
        private List<TargetTemperatureCalculator> targetTemperatureCalculatorList;
        private List<SampleTemperatureEstimator> sampleTemperatureEstimatorList;
        //--------------------------------------------
        //property 
        //--------------------------------------------
        public string Description { get; set; }
        /// <summary>
        /// Optional; read and written only when present, otherwise left null.
        /// </summary>
        public int? StageIncubatorFanON { get; set; }

        public BoolSetting IsTemperatureControlEnabled
        {
            // Created on first read with the Name that CreateInstance matches against the parsed
            // BoolSetting list.
            get { if (isTemperatureControlEnabled == null) { isTemperatureControlEnabled = new BoolSetting() { Name = XMLUtil.GetName(() => this.IsTemperatureControlEnabled) }; } return isTemperatureControlEnabled; }
            set { isTemperatureControlEnabled = value; }
        }
        public NumericSetting SettingChamberTemperature_degree
        {
            // Numeric settings follow the same pattern: the default's Name is the key for finding
            // this setting in the parsed NumericSetting list.
            get { if (settingChamberTemperature_degree == null) { settingChamberTemperature_degree = new NumericSetting() { Name = XMLUtil.GetName(() => SettingChamberTemperature_degree) }; } return settingChamberTemperature_degree; }
            set { settingChamberTemperature_degree = value; }
        }
        public ETubePumpType? TubePumpType { get; set; }
        public bool? IsWaterSupplySelectionEnabled { get; set; }
        /// <summary>
        /// Left null when the attribute is absent; SetDefaultParameter in
        /// EnvironmentControlParameter treats null like false.
        /// </summary>
        public bool? IsStageIncubationEnabled { get; set; }
        public bool IsVariableTemperatureSettingEnabled { get; set; } //温度可変機能有効
        public bool IsChamberMounted { get; set; } // チャンバー装着

        public bool IsTubePumpMounted { get; set; } // チューブポンプ装着

        public BoolSetting IsWaterSupplyEnabled
        {
            get { if (isWaterSupplyEnabled == null) { isWaterSupplyEnabled = new BoolSetting() { Name = XMLUtil.GetName(() => this.IsWaterSupplyEnabled) }; } return isWaterSupplyEnabled; }
            set { isWaterSupplyEnabled = value; }
        }
        public BoolSetting IsCO2ControlEnabled
        {
            get { if (isCO2ControlEnabled == null) { isCO2ControlEnabled = new BoolSetting() { Name = XMLUtil.GetName(() => this.IsCO2ControlEnabled) }; } return isCO2ControlEnabled; }
            set { isCO2ControlEnabled = value; }
        }
        public BoolSetting IsFlowControlEnabled
        {
            get { if (isFlowControlEnabled == null) { isFlowControlEnabled = new BoolSetting() { Name = XMLUtil.GetName(() => this.IsFlowControlEnabled) }; } return isFlowControlEnabled; }
            set { isFlowControlEnabled = value; }
        }
        public NumericSetting SettingCO2Concentration_percent
        {
            get { if (settingCO2Concentration_percent == null) { settingCO2Concentration_percent = new NumericSetting() { Name = XMLUtil.GetName(() => SettingCO2Concentration_percent) }; } return settingCO2Concentration_percent; }
            set { settingCO2Concentration_percent = value; }
        }
        public NumericSetting SettingCO2Gasflow_mlPerMin
        {
            get { if (settingCO2Gasflow_mlPerMin == null) { settingCO2Gasflow_mlPerMin = new NumericSetting() { Name = XMLUtil.GetName(() => SettingCO2Gasflow_mlPerMin) }; } return settingCO2Gasflow_mlPerMin; }
            set { settingCO2Gasflow_mlPerMin = value; }
        }

        public CO2ConcentrationFormula CO2ConcentrationFormula
        {
            // The CO2 formula and the control board are likewise created empty on first read.
            get { if (cO2ConcentrationFormula == null) { cO2ConcentrationFormula = new CO2ConcentrationFormula(); }; return cO2ConcentrationFormula; }
            set { cO2ConcentrationFormula = value; }
        }
        public TemperatureControlBoard TemperatureControllerBoard
        {
            get
            {
                if (temperatureControllerBoard == null)
                {
                    temperatureControllerBoard = new TemperatureControlBoard();
                }
                return temperatureControllerBoard;
            }
            set { temperatureControllerBoard = value; }
        }
        public List<TargetTemperatureCalculator> TargetTemperatureCalculatorList
        {
            // An unset list reads as a new empty list that is kept for later reads.
            get { if (targetTemperatureCalculatorList == null) { targetTemperatureCalculatorList = new List<TargetTemperatureCalculator>(); }; return targetTemperatureCalculatorList; }
            set { targetTemperatureCalculatorList = value; }
        }
        public List<SampleTemperatureEstimator> SampleTemperatureEstimatorList
        {
            get { if (sampleTemperatureEstimatorList == null) { sampleTemperatureEstimatorList = new List<SampleTemperatureEstimator>(); } return sampleTemperatureEstimatorList; }
            set { sampleTemperatureEstimatorList = value; }
        }
        public List<TemperatureFormulaSelectionQuery> TemperatureFormulaQuerys
        {
            get
            {
                // Builds a new list on every read, one query per formula of each calculator,
                // carrying that calculator's DeviceType and Ch. Example: calculators with 3 and 1
                // formulas give 4 queries, the first three from the first calculator.
                var querys = new List<TemperatureFormulaSelectionQuery>();
                TargetTemperatureCalculatorList.ForEach(calc =>
                {
                    calc.TemperatureFormulaList.ForEach(formula =>
                    {
                        querys.Add(new TemperatureFormulaSelectionQuery() { DeviceType = calc.DeviceType, Ch = calc.Ch, Formula = formula });
                    });
                });
                return querys;
            }
        }
        public List<SampleTemperatureEstimatorSelectionQuery> SampleTemperatureEstimatorQuerys
        {
            get
            {
                // One query per estimator in list order, also rebuilt on every read.
                var querys = new List<SampleTemperatureEstimatorSelectionQuery>();
                SampleTemperatureEstimatorList.ForEach(estimator =>
                {
                    querys.Add(new SampleTemperatureEstimatorSelectionQuery() { Estimator = estimator });
                });
                return querys;
            }
        }


        /// <summary>
        /// Throwaway instance used only for its runtime type name, the element name that
        /// GetXElement writes and EnvironmentControlParameter.CreateInstance looks up.
        /// </summary>
        public static  string  ClassName { get { return new EnvironmentTable().GetType().Name; } }

        public static List<EnvironmentTable> CreateInstances(IEnumerable<XElement> elements, XNamespace ns)
        {
            // Select is deferred; ToList runs CreateInstance on every element here, so a parse
            // error in any table surfaces from this call, and the list keeps document order.
            var retval = elements.Select(p => CreateInstance(p, ns));
            if(retval!=null)
            { return retval.ToList(); }
            return null;
        }

        public static EnvironmentTable CreateInstance(XElement element, XNamespace ns)
        {
            var instance = new EnvironmentTable();
            // Description is optional: the string cast yields null when the attribute is missing.
            instance.Description = (string)element.Attribute(ns + XMLUtil.GetName(() => instance.Description));
            // These three flags are required; the bool cast throws when the attribute is absent
            // and FormatException when its text is not a valid boolean.
            instance.IsChamberMounted = (bool)element.Attribute(ns + XMLUtil.GetName(() => instance.IsChamberMounted));              // チャンバー装着の有無
            instance.IsVariableTemperatureSettingEnabled = (bool)element.Attribute(ns + XMLUtil.GetName(() => instance.IsVariableTemperatureSettingEnabled));              // 温度可変機能有効無効
            instance.IsTubePumpMounted = (bool)element.Attribute(ns + XMLUtil.GetName(() => instance.IsTubePumpMounted));              // チューブポンプ装着の有無
            // The next four attributes are optional and assigned only when present, matching the
            // HasValue checks in GetXElement.
            var attr = element.Attribute(ns + XMLUtil.GetName(() => instance.StageIncubatorFanON));
            if(attr!=null)
            {  instance.StageIncubatorFanON = (int)attr; }
            attr = element.Attribute(ns + XMLUtil.GetName(() => instance.IsStageIncubationEnabled));
            if(attr!=null)
            { instance.IsStageIncubationEnabled = (bool)attr; }
            attr = element.Attribute(ns + XMLUtil.GetName(() => instance.IsWaterSupplySelectionEnabled));
            if(attr!=null)
            { instance.IsWaterSupplySelectionEnabled = (bool)attr; }
            attr = element.Attribute(ns + XMLUtil.GetName(() => instance.TubePumpType));
            if(attr!=null)
            { instance.TubePumpType = (ETubePumpType)Enum.Parse(typeof(ETubePumpType), attr.Value); }
            var group = element.Element(ns + TemperatureControlBoard.ClassName);
            // Board and CO2 formula each come from the first child with their class name;
            // calculators and estimators from all such children, in document order.
            instance.TemperatureControllerBoard = TemperatureControlBoard.CreateInstance(group, ns);
            var temperatureCaleList = element.Elements(ns + TargetTemperatureCalculator.ClassName);
            instance.TargetTemperatureCalculatorList = TargetTemperatureCalculator.CreateInstances(temperatureCaleList, ns);
            var temperatureEstimatorList = element.Elements(ns + SampleTemperatureEstimator.ClassName);
            instance.sampleTemperatureEstimatorList = SampleTemperatureEstimator.CreateInstances(temperatureEstimatorList, ns);

            group = element.Element(ns + CO2ConcentrationFormula.ClassName);
            instance.CO2ConcentrationFormula = CO2ConcentrationFormula.CreateInstance(group, ns);

            //------------------
            //数値設定
            //------------------
            var numericList = NumericSetting.CreateInstances(element.Elements(ns + NumericSetting.ClassName), ns);
            // Each lookup reads the Name of the lazily created default, then replaces it with the
            // parsed setting of that Name. Single needs exactly one match, so a missing or
            // repeated name throws InvalidOperationException, and parsed settings with other names
            // are dropped.
            instance.SettingChamberTemperature_degree = numericList.Single(m => m.Name == instance.SettingChamberTemperature_degree.Name);
            instance.SettingCO2Concentration_percent = numericList.Single(m => m.Name == instance.SettingCO2Concentration_percent.Name);
            instance.SettingCO2Gasflow_mlPerMin = numericList.Single(m => m.Name == instance.SettingCO2Gasflow_mlPerMin.Name);

            //------------------
            // on/off
            //------------------
            var boolSettingList = BoolSetting.CreateInstances(element.Elements(ns + BoolSetting.ClassName), ns);
            // On/off settings follow the same rule: exactly one BoolSetting per expected Name.
            instance.IsCO2ControlEnabled = boolSettingList.Single(m => m.Name == instance.IsCO2ControlEnabled.Name);
            instance.IsFlowControlEnabled = boolSettingList.Single(m => m.Name == instance.IsFlowControlEnabled.Name);
            instance.IsTemperatureControlEnabled = boolSettingList.Single(m => m.Name == instance.IsTemperatureControlEnabled.Name);
            instance.IsWaterSupplyEnabled = boolSettingList.Single(m => m.Name == instance.IsWaterSupplyEnabled.Name);
            return instance;
        }

        /// <summary>
        /// Writes the shape CreateInstance reads: required flags always, optional attributes only
        /// when set, then the child elements.
        /// </summary>
        public XElement GetXElement(XNamespace ns)
        {
            var element = new XElement(ns + ClassName);
            // SetAttributeValue with a null value adds no attribute, so a null Description is
            // omitted and reads back as null.
            element.SetAttributeValue(ns + XMLUtil.GetName(() => this.Description), this.Description);
            element.SetAttributeValue(ns + XMLUtil.GetName(() => this.IsChamberMounted), this.IsChamberMounted);
            element.SetAttributeValue(ns + XMLUtil.GetName(() => this.IsVariableTemperatureSettingEnabled), this.IsVariableTemperatureSettingEnabled);
            element.SetAttributeValue(ns + XMLUtil.GetName(() => this.IsTubePumpMounted), this.IsTubePumpMounted);
            if(this.StageIncubatorFanON.HasValue)
            { element.SetAttributeValue(ns + XMLUtil.GetName(() => this.StageIncubatorFanON), this.StageIncubatorFanON); }
            if(this.IsStageIncubationEnabled.HasValue)
            { element.SetAttributeValue(ns + XMLUtil.GetName(() => this.IsStageIncubationEnabled), this.IsStageIncubationEnabled); }
            if(this.IsWaterSupplySelectionEnabled.HasValue)
            { element.SetAttributeValue(ns + XMLUtil.GetName(() => this.IsWaterSupplySelectionEnabled), this.IsWaterSupplySelectionEnabled); }
            if(this.TubePumpType.HasValue)
            { element.SetAttributeValue(ns + XMLUtil.GetName(() => this.TubePumpType), this.TubePumpType); }
            // Child order does not matter to CreateInstance, which finds children by element name
            // and settings by Name; for example the gas flow setting is written before the
            // concentration although they are read in the opposite order.
            element.Add(this.TemperatureControllerBoard.GetXElement(ns));
            foreach(var calc in this.TargetTemperatureCalculatorList)
            {
                element.Add(calc.GetXElement(ns));
            }
            // Reads through the property, which creates an empty list when none is set.
            foreach(var estimator in this.SampleTemperatureEstimatorList)
            {
                element.Add(estimator.GetXElement(ns));
            }
            element.Add(this.CO2ConcentrationFormula.GetXElement(ns));

            //------------------
            //数値設定
            //------------------
            element.Add(this.SettingChamberTemperature_degree.GetXElement(ns));
            element.Add(this.SettingCO2Gasflow_mlPerMin.GetXElement(ns));
            element.Add(this.SettingCO2Concentration_percent.GetXElement(ns));

            //------------------
            // on/off
            //------------------
            element.Add(this.IsCO2ControlEnabled.GetXElement(ns));
            element.Add(this.IsFlowControlEnabled.GetXElement(ns));
            element.Add(this.IsTemperatureControlEnabled.GetXElement(ns));
            element.Add(this.IsWaterSupplyEnabled.GetXElement(ns));
            return element;
        }
    }
}
