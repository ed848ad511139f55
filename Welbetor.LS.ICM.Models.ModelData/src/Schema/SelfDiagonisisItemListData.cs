/*
 * Models self-diagnosis results and converts them to and from XML in the RSSSchemaUtil namespace.
 * Three list types, for auto-focus waves, temperatures and lasers, each carry list-level
 * attributes plus child item elements. Reading goes top-down: a list's GetInstance reads its
 * attributes and calls the item type's GetInstance for each matching child, and LaserDiagnosis in
 * turn reads an optional LaserLinearPowerData child. The list types clone by writing themselves to
 * XML and reading that back, so a clone holds only what GetElement writes. Item types clone
 * memberwise, and LaserDiagnosis also copies its nested power data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema {
	/// <summary>
	/// シリアル番号とボードリビジョンの情報を保持する用
	/// </summary>
	[Serializable()]
	public class AutoFocusWaveDiagnosisList : List<AutoFocusWaveDiagnosis>, ICloneable, ISelfDiagnosisItem {
		public const string Element_Name = "AutoFocusWaveDiagnosisList";

		/// <summary>
		/// These are placeholders until read. SetValuesFromXElement overwrites them with the
		/// attribute values, or with null when an attribute is absent, because the string cast of a
		/// missing XAttribute gives null.
		/// </summary>
		string serialNumber = "XXX";
		string boardRevision = "";
		string message = "";

		#region Properties
		public string SerialNumber {
			get { return serialNumber; }
			set { serialNumber = value; }
		}

		public string BoardRevision {
			get { return boardRevision; }
			set { boardRevision = value; }
		}

		public string Message {
			get { return message; }
			set { message = value; }
		}
		#endregion

		#region Mothods for Serialization to XElement

		public static AutoFocusWaveDiagnosisList GetInstance(XElement element) {
			//Create an instance of a "AutoFocusWaveDiagnosisList"
			AutoFocusWaveDiagnosisList instance = new AutoFocusWaveDiagnosisList();

			//Set the values from the imported XML
			instance.SetValuesFromXElement(element, RSSSchemaUtil.NS);

			return instance;
		}

		public XElement GetElement() {
			XNamespace ns = RSSSchemaUtil.NS;

			XElement element = new XElement(ns + Element_Name);

			// SetAttributeValue with a null value writes no attribute, so a null SerialNumber or
			// BoardRevision is simply absent from the output and reads back as null.
			element.SetAttributeValue(ns + "SerialNumber", SerialNumber);
			element.SetAttributeValue(ns + "BoardRevision", BoardRevision);

			for (int i = 0; i < this.Count; i++) {
				element.Add(this[i].GetElement());
			}

			element.SetAttributeValue(ns + "Message", Message);

			return element;
		}

		private void SetValuesFromXElement(XElement element, XNamespace ns) {
			SerialNumber = (string)element.Attribute(ns + "SerialNumber");
			BoardRevision = (string)element.Attribute(ns + "BoardRevision");

			// Only children named AutoFocusWaveDiagnosis in the namespace are read. Items are
			// appended to whatever the list already holds, which is nothing when called from
			// GetInstance.
			foreach (var wave in element.Elements(ns + "AutoFocusWaveDiagnosis")) {
				Add(AutoFocusWaveDiagnosis.GetInstance(wave));
			}
			Message = (string)element.Attribute(ns + "Message");
		}
		#endregion

		/// <summary>
		/// Round-trips through XML, so every item is a new object. A null Message or SerialNumber
		/// comes back null, because both GetElement and the reader treat a missing attribute that
		/// way.
		/// </summary>
		public object Clone() {
			return GetInstance(GetElement());
		}
	}

	/// <summary>
	/// 温度診断情報の一覧を保持する用
	/// </summary>
	[Serializable()]
	public class TemperatureDiagnosisList : List<TemperatureDiagnosis>, ICloneable, ISelfDiagnosisItem {
		public const string Element_Name = "TemperatureDiagnosisList";
		//装置全体システム温度としてセットされた値
		double setSystemTemperature = -999999999;
		//実際に装置内の温度センサによって測定された装置全体システム温度
		double actualSystemTemperature = -999999999;

		string message = "";


		#region Properties
		public double SetSystemTemperature {
			get { return setSystemTemperature; }
			set { setSystemTemperature = value; }
		}
		public double ActualSystemTemperature {
			get { return actualSystemTemperature; }
			set { actualSystemTemperature = value; }
		}

		public string Message {
			get { return message; }
			set { message = value; }
		}
		#endregion

		#region Mothods for Serialization to XElement

		public static TemperatureDiagnosisList GetInstance(XElement element) {
			//Create an instance of a "TemperatureDiagnosisList"
			TemperatureDiagnosisList instance = new TemperatureDiagnosisList();

			//Set the values from the imported XML
			instance.SetValuesFromXElement(element, RSSSchemaUtil.NS);

			return instance;
		}

		public XElement GetElement() {
			XNamespace ns = RSSSchemaUtil.NS;

			XElement element = new XElement(ns + Element_Name);

			element.SetAttributeValue(ns + "SetSystemTemperature", SetSystemTemperature);
			element.SetAttributeValue(ns + "ActualSystemTemperature", ActualSystemTemperature);

			for (int i = 0; i < this.Count; i++) {
				element.Add(this[i].GetElement());
			}

			element.SetAttributeValue(ns + "Message", Message);

			return element;
		}

		private void SetValuesFromXElement(XElement element, XNamespace ns) {
			// Both temperature attributes are required, since the explicit double cast of a
			// missing XAttribute throws. Values are parsed with XmlConvert, so "25.5" reads as
			// 25.5 regardless of the machine culture.
			SetSystemTemperature = (double)element.Attribute(ns + "SetSystemTemperature");
			ActualSystemTemperature = (double)element.Attribute(ns + "ActualSystemTemperature");

			// Items are added in document order, the same order GetElement wrote them.
			foreach (var temperature in element.Elements(ns + "TemperatureDiagnosis")) {
				Add(TemperatureDiagnosis.GetInstance(temperature));
			}
			Message = (string)element.Attribute(ns + "Message");
		}
		#endregion

		public object Clone() {
			// Same XML round trip as the other list types: children become new
			// TemperatureDiagnosis objects.
			return GetInstance(GetElement());
		}
	}

	/// <summary>
	/// 温度情報を保持する用
	/// </summary>
	[Serializable()]
	public class TemperatureDiagnosis : ICloneable {
		public const string Element_Name = "TemperatureDiagnosis";
		int number;
		string name;
		string caption;
		string heaterNumber;
		string sensorNumber;
		/// <summary>
		/// Nullable because the SetTemperature attribute is optional. It is written only when it
		/// has a value and stays null when the attribute is missing on read.
		/// </summary>
		double? setTemperature;
		double actualTemperature;

		#region Properties
		public int Number {
			get { return number; }
			set { number = value; }
		}

		public string Name {
			get { return name; }
			set { name = value; }
		}

		public string Caption {
			get { return caption; }
			set { caption = value; }
		}

		public string HeaterNumber {
			get { return heaterNumber; }
			set { heaterNumber = value; }
		}

		public string SensorNumber {
			get { return sensorNumber; }
			set { sensorNumber = value; }
		}

		public double? SetTemperature {
			get { return setTemperature; }
			set { setTemperature = value; }
		}

		public double ActualTemperature {
			get { return actualTemperature; }
			set { actualTemperature = value; }
		}
		#endregion

		#region Mothods for Serialization to XElement

		public static TemperatureDiagnosis GetInstance(XElement element) {
			//Create an instance of a "TemperatureDiagnosis"
			TemperatureDiagnosis instance = new TemperatureDiagnosis();

			//Set the values from the imported XML
			instance.SetValuesFromXElement(element, RSSSchemaUtil.NS);

			return instance;
		}

		public XElement GetElement() {
			XNamespace ns = RSSSchemaUtil.NS;

			XElement element = new XElement(ns + Element_Name);

			element.SetAttributeValue(ns + "Number", Number);
			element.SetAttributeValue(ns + "Name", Name);
			element.SetAttributeValue(ns + "Caption", Caption);

			// HeaterNumber is optional in both directions; the reader assigns it only when the
			// attribute exists, otherwise leaving the current value.
			if (HeaterNumber != null) {
				element.SetAttributeValue(ns + "HeaterNumber", HeaterNumber);
			}
			// SensorNumber is written unconditionally, but SetAttributeValue skips a null value,
			// and the string cast on read yields null, so null survives a round trip.
			element.SetAttributeValue(ns + "SensorNumber", SensorNumber);
			if (SetTemperature != null) {
				element.SetAttributeValue(ns + "SetTemperature", SetTemperature);
			}
			element.SetAttributeValue(ns + "ActualTemperature", ActualTemperature);

			return element;
		}

		private void SetValuesFromXElement(XElement element, XNamespace ns) {
			// Number and ActualTemperature are required; their int and double casts throw when the
			// attribute is missing.
			Number = (int)element.Attribute(ns + "Number");
			Name = (string)element.Attribute(ns + "Name");
			Caption = (string)element.Attribute(ns + "Caption");
			XAttribute heaterNumberAtt = element.Attribute(ns + "HeaterNumber");
			if (heaterNumberAtt != null){
				HeaterNumber = (string)heaterNumberAtt;
			}
			SensorNumber = (string)element.Attribute(ns + "SensorNumber");
			XAttribute setTempreatureAtt = element.Attribute(ns + "SetTemperature");
			if (setTempreatureAtt != null) {
				SetTemperature = (double)setTempreatureAtt;
			}
			ActualTemperature = (double)element.Attribute(ns + "ActualTemperature");
		}
		#endregion

		/// <summary>
		/// The fields are value types, a nullable double and strings, so a memberwise copy shares
		/// nothing mutable.
		/// </summary>
		public object Clone() {
			return this.MemberwiseClone() as TemperatureDiagnosis;
		}
	}

	/// <summary>
	/// レーザ診断情報の一覧を保持する用
	/// </summary>
	[Serializable()]
	public class LaserDiagnosisList : List<LaserDiagnosis>, ICloneable, ISelfDiagnosisItem {
		public const string Element_Name = "LaserDiagnosisList";
		/// <summary>
		/// Defaults to "-" until read; after SetValuesFromXElement it holds the attribute text, or
		/// null when the attribute is absent.
		/// </summary>
		string apertureType = "-";
		string message = "";



		#region Properties
		public string ApertureType {
			get { return apertureType; }
			set { apertureType = value; }
		}

		public string Message {
			get { return message; }
			set { message = value; }
		}
		#endregion

		#region Mothods for Serialization to XElement

		public static LaserDiagnosisList GetInstance(XElement element) {
			//Create an instance of a "LaserDiagnosisList"
			LaserDiagnosisList instance = new LaserDiagnosisList();

			//Set the values from the imported XML
			instance.SetValuesFromXElement(element, RSSSchemaUtil.NS);

			return instance;
		}

		public XElement GetElement() {
			XNamespace ns = RSSSchemaUtil.NS;

			XElement element = new XElement(ns + Element_Name);

			element.SetAttributeValue(ns + "ApertureType", ApertureType);
			element.SetAttributeValue(ns + "Message", Message);

			for (int i = 0; i < this.Count; i++) {
				element.Add(this[i].GetElement());
			}

			return element;
		}

		private void SetValuesFromXElement(XElement element, XNamespace ns) {
			ApertureType = (string)element.Attribute(ns + "ApertureType");
			Message = (string)element.Attribute(ns + "Message");

			// Only LaserDiagnosis children in the namespace are read. Any other child element is
			// ignored.
			foreach (var laser in element.Elements(ns + "LaserDiagnosis")) {
				Add(LaserDiagnosis.GetInstance(laser));
			}
		}
		#endregion

		public object Clone() {
			// The XML round trip rebuilds each LaserDiagnosis, including its nested
			// LaserLinearPowerData, as new objects.
			return GetInstance(GetElement());
		}
	}

	[Serializable()]
	public class LaserLinearPowerData : ICloneable {
		public const string Element_Name = "LaserLinearPowerData";
		/// <summary>
		/// The three list fields are held as plain strings and stored as child element text. The
		/// code does not parse their contents.
		/// </summary>
		double linearity;
		string xList;
		string yList;
		string yIdealList;

		#region Properties

		public double Linearity {
			get { return linearity; }
			set { linearity = value; }
		}

		public string XList {
			get { return xList; }
			set { xList = value; }
		}

		public string YList {
			get { return yList; }
			set { yList = value; }
		}

		public string YIdealList {
			get { return yIdealList; }
			set { yIdealList = value; }
		}
		#endregion

		/// <summary>
		/// Defaults use empty strings rather than null, so GetElement still writes the XList, YList
		/// and YIdealList elements, and they read back as "".
		/// </summary>
		public static LaserLinearPowerData GenDefault() {
			LaserLinearPowerData instance = new LaserLinearPowerData() {
				Linearity = -1,
				XList = "",
				YList = "",
				YIdealList = "",
			};
			return instance;
		}

		#region Mothods for Serialization to XElement

		public static LaserLinearPowerData GetInstance(XElement element) {
			//Create an instance of a "LaserLinearPowerData"
			LaserLinearPowerData instance = new LaserLinearPowerData();

			//Set the values from the imported XML
			instance.SetValuesFromXElement(element, RSSSchemaUtil.NS);

			return instance;
		}

		public XElement GetElement() {
			XNamespace ns = RSSSchemaUtil.NS;

			XElement element = new XElement(ns + Element_Name);

			element.SetAttributeValue(ns + "Linearity", Linearity);

			// SetElementValue with a null value creates no element, so a null list is absent in
			// the XML and reads back as null, while "" yields an empty element.
			element.SetElementValue(ns + "XList", XList);
			element.SetElementValue(ns + "YList", YList);
			element.SetElementValue(ns + "YIdealList", YIdealList);

			return element;
		}

		private void SetValuesFromXElement(XElement element, XNamespace ns) {
			// Linearity is required; the explicit double cast throws when the attribute is
			// missing.
			Linearity = (double)element.Attribute(ns + "Linearity");

			
			XList = (string)element.Element(ns + "XList");
			YList = (string)element.Element(ns + "YList");
			YIdealList = (string)element.Element(ns + "YIdealList");
		}
		#endregion

		public object Clone() {
			// Holds only a double and strings, so a memberwise copy is independent of the
			// original.
			return this.MemberwiseClone() as LaserLinearPowerData;
		}
	}


	/// <summary>
	/// 自己診断のオートフォーカスの波形情報を保持する用
	/// </summary>
	[Serializable()]
	public class AutoFocusWaveDiagnosis : ICloneable {
		public const string Element_Name = "AutoFocusWaveDiagnosis";
		int number;
		string name;
		string caption;
		string description;
		string xList;
		string yList;
		string xPeakList;
		string yPeakList;
		/// <summary>
		/// Nullable because the AFResultValue attribute is optional. It is written only when set.
		/// </summary>
		int? afResultValue;

		#region Properties
		public int Number {
			get { return number; }
			set { number = value; }
		}

		public string Name {
			get { return name; }
			set { name = value; }
		}

		public string Caption {
			get { return caption; }
			set { caption = value; }
		}

		public string Description {
			get { return description; }
			set { description = value; }
		}


		public string XList {
			get { return xList; }
			set { xList = value; }
		}

		public string YList {
			get { return yList; }
			set { yList = value; }
		}

		public string XPeakList {
			get { return xPeakList; }
			set { xPeakList = value; }
		}

		public string YPeakList {
			get { return yPeakList; }
			set { yPeakList = value; }
		}

		public int? AFResultValue {
			get { return afResultValue; }
			set { afResultValue = value; }
		}
		#endregion

		#region Mothods for Serialization to XElement

		public static AutoFocusWaveDiagnosis GetInstance(XElement element) {
			//Create an instance of a "AutoFocusWaveDiagnosis"
			AutoFocusWaveDiagnosis instance = new AutoFocusWaveDiagnosis();

			//Set the values from the imported XML
			instance.SetValuesFromXElement(element, RSSSchemaUtil.NS);

			return instance;
		}

		public XElement GetElement() {
			XNamespace ns = RSSSchemaUtil.NS;

			XElement element = new XElement(ns + Element_Name);

			element.SetAttributeValue(ns + "Number", Number);
			element.SetAttributeValue(ns + "Name", Name);
			element.SetAttributeValue(ns + "Caption", Caption);
			element.SetAttributeValue(ns + "Description", Description);
			

			// The attribute is left out when AFResultValue is null, and the reader then leaves the
			// property null.
			if(AFResultValue != null) {
				element.SetAttributeValue(ns + "AFResultValue", AFResultValue);
			}

			// The four list strings are child element text, not attributes, and a null one
			// produces no element.
			element.SetElementValue(ns + "XList", XList);
			element.SetElementValue(ns + "YList", YList);
			element.SetElementValue(ns + "XPeakList", XPeakList);
			element.SetElementValue(ns + "YPeakList", YPeakList);

			return element;
		}

		private void SetValuesFromXElement(XElement element, XNamespace ns) {
			Number = (int)element.Attribute(ns + "Number");
			Name = (string)element.Attribute(ns + "Name");
			Caption = (string)element.Attribute(ns + "Caption");
			Description = (string)element.Attribute(ns + "Description");

			// The int cast would throw on a missing attribute, so it runs only after the presence
			// check.
			if (element.Attribute(ns + "AFResultValue") != null) {
				AFResultValue = (int)element.Attribute(ns + "AFResultValue");
			}

			XList = (string)element.Element(ns + "XList");
			YList = (string)element.Element(ns + "YList");
			XPeakList = (string)element.Element(ns + "XPeakList");
			YPeakList = (string)element.Element(ns + "YPeakList");
		}
		#endregion

		public object Clone() {
			// The fields are ints, a nullable int and strings, so a memberwise copy shares nothing
			// mutable.
			return this.MemberwiseClone() as AutoFocusWaveDiagnosis;
		}
	}

	/// <summary>
	/// 自己診断のレーザ情報を保持する用
	/// </summary>
	[Serializable()]
	public class LaserDiagnosis : ICloneable {
		public const string Element_Name = "LaserDiagnosis";

		int number;
		string name;
		string caption;
		double enhancedPower;
		double power;
		int thresholdLow;
		int thresholdHigh;
		double calibratedPower;
		int calibratedThresholdLow;
		int calibratedThresholdHigh;
		/// <summary>
		/// Nullable because TotalEmissionTime is optional; it is written only when it has a value.
		/// </summary>
		long? totalEmissionTime;
		LaserLinearPowerData laserLinearPowerData;

		#region Properties
		public int Number {
			get { return number; }
			set { number = value; }
		}

		public string Name {
			get { return name; }
			set { name = value; }
		}

		public string Caption {
			get { return caption; }
			set { caption = value; }
		}

		public double EnhancedPower {
			get { return enhancedPower; }
			set { enhancedPower = value; }
		}

		public double Power {
			get { return power; }
			set { power = value; }
		}

		public int ThresholdLow {
			get { return thresholdLow; }
			set { thresholdLow = value; }
		}

		public int ThresholdHigh {
			get { return thresholdHigh; }
			set { thresholdHigh = value; }
		}

		public double CalibratedPower {
			get { return calibratedPower; }
			set { calibratedPower = value; }
		}

		public int CalibratedThresholdLow {
			get { return calibratedThresholdLow; }
			set { calibratedThresholdLow = value; }
		}

		public int CalibratedThresholdHigh {
			get { return calibratedThresholdHigh; }
			set { calibratedThresholdHigh = value; }
		}

		public long? TotalEmissionTime {
			get { return totalEmissionTime; }
			set { totalEmissionTime = value; }
		}

		public LaserLinearPowerData LaserLinearPowerData {
			get { return laserLinearPowerData; }
			set { laserLinearPowerData = value; }
		}
		#endregion

		#region Mothods for Serialization to XElement

		public static LaserDiagnosis GetInstance(XElement element) {
			//Create an instance of a "LaserDiagnosis"
			LaserDiagnosis instance = new LaserDiagnosis();

			//Set the values from the imported XML
			instance.SetValuesFromXElement(element, RSSSchemaUtil.NS);

			return instance;
		}

		public XElement GetElement() {
			XNamespace ns = RSSSchemaUtil.NS;

			XElement element = new XElement(ns + Element_Name);

			element.SetAttributeValue(ns + "Number", Number);
			element.SetAttributeValue(ns + "Name", Name);
			element.SetAttributeValue(ns + "Caption", Caption);
			element.SetAttributeValue(ns + "EnhancedPower", EnhancedPower);
			element.SetAttributeValue(ns + "Power", Power);
			element.SetAttributeValue(ns + "ThresholdLow", ThresholdLow);
			element.SetAttributeValue(ns + "ThresholdHigh", ThresholdHigh);
			element.SetAttributeValue(ns + "CalibratedPower", CalibratedPower);
			element.SetAttributeValue(ns + "CalibratedThresholdLow", CalibratedThresholdLow);
			element.SetAttributeValue(ns + "CalibratedThresholdHigh", CalibratedThresholdHigh);

			if (TotalEmissionTime != null) {
				element.SetAttributeValue(ns + "TotalEmissionTime", TotalEmissionTime);
			}

			// The nested element is written only when power data exists, and the reader sets the
			// property to null when it is absent.
			if (LaserLinearPowerData != null) {
				element.Add(LaserLinearPowerData.GetElement());
			}


			return element;
		}

		private void SetValuesFromXElement(XElement element, XNamespace ns) {
			Number = (int)element.Attribute(ns + "Number");
			Name = (string)element.Attribute(ns + "Name");
			Caption = (string)element.Attribute(ns + "Caption");
			// The power and threshold attributes are required; each explicit numeric cast throws
			// when its attribute is missing.
			EnhancedPower = (double)element.Attribute(ns + "EnhancedPower");
			Power = (double)element.Attribute(ns + "Power");
			ThresholdLow = (int)element.Attribute(ns + "ThresholdLow");
			ThresholdHigh = (int)element.Attribute(ns + "ThresholdHigh");
			CalibratedPower = (double)element.Attribute(ns + "CalibratedPower");
			CalibratedThresholdLow = (int)element.Attribute(ns + "CalibratedThresholdLow");
			CalibratedThresholdHigh = (int)element.Attribute(ns + "CalibratedThresholdHigh");
			// The nullable long cast of a missing XAttribute returns null, so no separate presence
			// check is needed here.
			TotalEmissionTime = (long?)element.Attribute(ns + "TotalEmissionTime");

			XElement linearPowerdata = element.Element(ns + "LaserLinearPowerData");
			// The name LaserLinearPowerData resolves to the type's static GetInstance here, not to
			// the property. The nested element is parsed only when present.
			LaserLinearPowerData = linearPowerdata != null ? LaserLinearPowerData.GetInstance(linearPowerdata) : null;
		}
		#endregion

		public object Clone() {
			LaserDiagnosis instance = this.MemberwiseClone() as LaserDiagnosis;
			// MemberwiseClone would share the power data object with the original, so it is cloned
			// separately. Its own memberwise Clone suffices because it holds only a double and
			// strings.
			instance.LaserLinearPowerData = this.LaserLinearPowerData != null ? this.LaserLinearPowerData.Clone() as LaserLinearPowerData : null;
			return instance;
		}
	}

}
