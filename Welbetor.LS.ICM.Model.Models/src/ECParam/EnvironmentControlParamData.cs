/*
 * Holds environment-control parameters that round-trip through XML. Most classes build themselves
 * from an XElement in a static CreateInstance and write themselves back with GetXElement. The
 * element is named after the runtime type, and each attribute name comes from XMLUtil.GetName
 * given a property lambda, inside a caller-supplied namespace. TargetTemperatureCalculator nests
 * its TemperatureFormula children. TemperatureFormula and SampleTemperatureEstimator rank
 * themselves against current conditions through GetPriority. Expression strings are compiled to
 * delegates through CodeDom.GetExpressionFrom on first read and cached until the text changes,
 * both in TemperatureFormula and in the generic CvExpression that CO2ConcentrationFormula uses.
 */
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Model.Models.ECParam
{
	/// <summary>
	/// 加熱ヒーター、デシケータファンスイッチクラス
	/// </summary>
	public class LensHeaterSwitch
	{
		/// <summary>
		/// Builds a throwaway instance to read its runtime type name, "LensHeaterSwitch".
		/// GetXElement uses it as the element name, so renaming the class changes the XML it
		/// writes.
		/// </summary>
		public static string ClassName
		{
			get
			{
				return new LensHeaterSwitch().GetType().Name;
			}
		}

		/// <summary>
		/// Projects each element through CreateInstance and materialises the result with ToList.
		/// One malformed element therefore throws out of the whole call, and no partial list is
		/// returned.
		/// </summary>
		public static List<LensHeaterSwitch> CreateInstances(IEnumerable<XElement> elements,XNamespace ns)
		{
			var result = (from p in elements select CreateInstance(p, ns));
			if (result != null)
			{
				return result.ToList();
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Both attributes are required: the explicit int conversion of XAttribute throws when the
		/// attribute is missing or its text is not an integer.
		/// </summary>
		public static LensHeaterSwitch CreateInstance(XElement element,XNamespace ns)
		{
			LensHeaterSwitch c = new LensHeaterSwitch();
			c.Ch = (int)element.Attribute(ns + XMLUtil.GetName(() => c.Ch));
			c.SubControlOn = (int)element.Attribute(ns + XMLUtil.GetName(() => c.SubControlOn));
			return c;
		}

		/// <summary>
		/// Writes the same attribute names that CreateInstance reads, so the output can be read
		/// back.
		/// </summary>
		public XElement GetXElement(XNamespace ns)
		{
			XElement element = new XElement(ns + LensHeaterSwitch.ClassName);
			element.SetAttributeValue(ns + XMLUtil.GetName(() => this.Ch), this.Ch);
			element.SetAttributeValue(ns + XMLUtil.GetName(() => this.SubControlOn), this.SubControlOn);
			return element;
		}

		/// <summary>
		/// Electron Column Ch
		/// </summary>
		public int Ch { get; set; }
		/// <summary>
		/// (未使用)
		/// </summary>
		public int SubControlOn { get; set; }
	}


	/// <summary>
	/// 温度計算式クラス
	/// ガス流量、水加熱有無、レンズの液浸モードから温度計算式を特定
	/// </summary>
	public class TemperatureFormula
	{
		/// <summary>
		/// Besides naming the element in GetXElement, this is what
		/// TargetTemperatureCalculator.CreateInstance searches for among its children, so reading
		/// and writing both depend on the type name.
		/// </summary>
		public static string ClassName
		{
			get
			{
				return new TemperatureFormula().GetType().Name;
			}
		}

		public static List<TemperatureFormula> CreateInstances(IEnumerable<XElement> elements, XNamespace ns)
		{
			var result = (from p in elements select CreateInstance(p, ns));
			if (result != null)
			{
				return result.ToList();
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Gas-flow bounds, immersion mode and the water flag are optional and stay null when
		/// absent, and GetPriority then skips that criterion. The temperature bounds are required
		/// decimals and throw when missing, while a missing Expression just leaves null.
		/// </summary>
		public static TemperatureFormula CreateInstance(XElement element, XNamespace ns)
		{
			TemperatureFormula obj = new TemperatureFormula();
			var attr = element.Attribute(ns + XMLUtil.GetName(() => obj.GasflowRangeLow_mlPerMin));
			if (attr != null)
			{
				obj.GasflowRangeLow_mlPerMin = (decimal)attr;
			}

			attr = element.Attribute(ns + XMLUtil.GetName(() => obj.GasflowRangeHigh_mlPerMin));
			if (attr != null)
			{
				obj.GasflowRangeHigh_mlPerMin = (decimal)attr;
			}

			attr = element.Attribute(ns + XMLUtil.GetName(() => obj.LensImmersion));
			if (attr!=null)
			{
				// Enum.Parse is case-sensitive here and throws on text that is neither an
				// ImmersionType member name nor a number.
				obj.LensImmersion = (ImmersionType)Enum.Parse(typeof(ImmersionType), attr.Value);
			}
			attr = element.Attribute(ns + XMLUtil.GetName(() => obj.IsWaterSupplyEnbabled));
			if (attr != null)
			{
				obj.IsWaterSupplyEnbabled = (bool)attr;
			}

			obj.TemperatureRangeLow_degree = (decimal)element.Attribute(ns + XMLUtil.GetName(() => obj.TemperatureRangeLow_degree));
			obj.TemperatureRangeHigh_degree = (decimal)element.Attribute(ns + XMLUtil.GetName(() => obj.TemperatureRangeHigh_degree));
			obj.Expression = (string)element.Attribute(ns + XMLUtil.GetName(() => obj.Expression));
			return obj;
		}

		/// <summary>
		/// Each optional criterion is written only when it has a value, so a criterion left null
		/// stays absent and reads back as null.
		/// </summary>
		public XElement GetXElement(XNamespace ns)
		{
			XElement element = new XElement(ns + ClassName);
			element.SetAttributeValue(ns + XMLUtil.GetName(() => this.TemperatureRangeLow_degree), this.TemperatureRangeLow_degree);
			element.SetAttributeValue(ns + XMLUtil.GetName(() => this.TemperatureRangeHigh_degree), this.TemperatureRangeHigh_degree);
			element.SetAttributeValue(ns + XMLUtil.GetName(() => this.Expression), this.Expression);
			if (this.IsWaterSupplyEnbabled.HasValue)
			{
				element.SetAttributeValue(ns + XMLUtil.GetName(() => this.IsWaterSupplyEnbabled), this.IsWaterSupplyEnbabled);
			}
			if (this.GasflowRangeLow_mlPerMin.HasValue)
			{
				element.SetAttributeValue(ns + XMLUtil.GetName(() => this.GasflowRangeLow_mlPerMin), this.GasflowRangeLow_mlPerMin);
			}
			if (this.GasflowRangeHigh_mlPerMin.HasValue)
			{
				element.SetAttributeValue(ns + XMLUtil.GetName(() => this.GasflowRangeHigh_mlPerMin), this.GasflowRangeHigh_mlPerMin);
			}
			if (this.LensImmersion.HasValue)
			{
				element.SetAttributeValue(ns + XMLUtil.GetName(() => this.LensImmersion), this.LensImmersion);
			}
			return element;
		}

		/// <summary>
		/// 結果下限
		/// </summary>
		public decimal TemperatureRangeLow_degree { get; set; }

		/// <summary>
		/// 結果上限
		/// </summary>
		public decimal TemperatureRangeHigh_degree { get; set; }

		/// <summary>
		/// 水流量、水加熱、液浸モードから計算式を検索するのに使用
		/// <para>個々の計算式はTargetTemperatureCalculatorで管理する</para>
		/// </summary>
		public string Expression { get; set; }

		/// <summary>
		/// Text that expressionFunc was last compiled from; comparing it with Expression lets
		/// ExpressionFunc recompile only after Expression changes.
		/// </summary>
		private string compiledExpression;
		private Func<double, double> expressionFunc;
		private Func<double, double> GetExpression(string lambda)
		{
			// The cast throws InvalidCastException if CodeDom returns anything other than an
			// expression tree for a double-to-double function.
			return ((System.Linq.Expressions.Expression<Func<double, double>>)CodeDom.GetExpressionFrom(lambda)).Compile();
		}
		/// <summary>
		/// On first read, or after Expression is set to different text, this compiles and caches a
		/// delegate. Both strings start null, so reading while Expression is null returns null
		/// without compiling. If compiling throws, neither field is updated and the next read tries
		/// again.
		/// </summary>
		public Func<double, double> ExpressionFunc
		{
			get
			{
				if (!object.Equals(compiledExpression, this.Expression))
				{
					this.expressionFunc = GetExpression(this.Expression);
					compiledExpression = Expression;
				}
				return this.expressionFunc;
			}
		}

		/// <summary>
		/// 液浸モード
		/// </summary>
		public ImmersionType? LensImmersion { get; set; }

		/// <summary>
		/// ガス流量下限
		/// </summary>
		public decimal? GasflowRangeLow_mlPerMin { get; set; }

		/// <summary>
		/// ガス流量上限
		/// </summary>
		public decimal? GasflowRangeHigh_mlPerMin { get; set; }

		/// <summary>
		/// 水加熱の有無
		/// </summary>
		public bool? IsWaterSupplyEnbabled { get; set; }

		/// <summary>
		/// Returns null when any criterion this formula sets disagrees with the given conditions.
		/// Otherwise it returns 1 when immersion, water and gas flow were all set and matched, 2
		/// when only some were, and 3 when none are set. Example: immersion set and equal to imm,
		/// water null, gas range 0 to 100 and co2 = 50 gives 2; the same formula with co2 = 100
		/// gives null.
		/// </summary>
		public int? GetPriority(ImmersionType imm, bool water, decimal co2)
		{
			bool immflag = false;
			bool waterflag = false;
			bool co2flag = false;

			if (this.LensImmersion != null)
			{
				if (this.LensImmersion != imm) return null;
				else
					immflag = true;
			}
			if (this.IsWaterSupplyEnbabled != null)
			{
				if (this.IsWaterSupplyEnbabled != water) return null;
				else
					waterflag = true;
			}
			// The gas range is checked only when both bounds are set, as the half-open interval
			// low <= co2 < high. A formula with just one bound never filters on gas flow.
			if (this.GasflowRangeHigh_mlPerMin != null && this.GasflowRangeLow_mlPerMin != null)
			{
				if (!(this.GasflowRangeLow_mlPerMin <= co2 && co2 < this.GasflowRangeHigh_mlPerMin))
					return null;
				else
					co2flag = true;
			}

			int priority = 0;
			if (immflag && waterflag && co2flag)
			{
				priority = 1;
			}
			else if (immflag || waterflag || co2flag)
			{
				priority = 2;
			}
			else
			{
				priority = 3;
			}
			return priority;
		}
	}

	/// <summary>
	/// Holds, for one device type and channel, the candidate TemperatureFormula list; nothing in
	/// this class chooses among them.
	/// </summary>
	public class TargetTemperatureCalculator
	{
		public static string ClassName
		{
			get
			{
				return new TargetTemperatureCalculator().GetType().Name;
			}
		}

		public static List<TargetTemperatureCalculator> CreateInstances(IEnumerable<XElement> elements, XNamespace ns)
		{
			var result = (from p in elements select CreateInstance(p, ns));
			if (result != null)
			{
				return result.ToList();
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// A missing DeviceType attribute throws NullReferenceException on .Value, and a missing Ch
		/// throws in the int conversion. Formulas are the direct TemperatureFormula children in the
		/// same namespace; having none gives an empty list.
		/// </summary>
		public static TargetTemperatureCalculator CreateInstance(XElement element, XNamespace ns)
		{
			TargetTemperatureCalculator obj = new TargetTemperatureCalculator();
			obj.DeviceType = (EPIDControlDeviceType)Enum.Parse(typeof(EPIDControlDeviceType), element.Attribute(ns + XMLUtil.GetName(() => obj.DeviceType)).Value);
			obj.Ch = (int)element.Attribute(ns + XMLUtil.GetName(() => obj.Ch));
			var list = element.Elements(ns + TemperatureFormula.ClassName);
			obj.TemperatureFormulaList = TemperatureFormula.CreateInstances(list, ns);
			return obj;
		}

		/// <summary>
		/// Nests each formula's element in list order; the list getter never returns null, so the
		/// loop needs no null check.
		/// </summary>
		public XElement GetXElement(XNamespace ns)
		{
			XElement element = new XElement(ns + ClassName);
			element.SetAttributeValue(ns + XMLUtil.GetName(() => this.DeviceType), this.DeviceType);
			element.SetAttributeValue(ns + XMLUtil.GetName(() => this.Ch), this.Ch);
			foreach (var item in this.TemperatureFormulaList)
			{
				element.Add(item.GetXElement(ns));
			}
			return element;
		}

		/// <summary>
		/// レンズ温調か距離計温調
		/// </summary>
		public EPIDControlDeviceType DeviceType { get; set; }

		/// <summary>
		/// レンズ温調の場合はモジュール番号、距離計温調の場合は温調ch番号
		/// </summary>
		public int Ch { get; set; }


		private List<TemperatureFormula> temperatureFormulaList;
		/// <summary>
		/// Creates an empty list on demand, also after the setter stored null, so readers always
		/// get a list.
		/// </summary>
		public List<TemperatureFormula> TemperatureFormulaList
		{
			get
			{
				if (this.temperatureFormulaList == null)
				{
					this.temperatureFormulaList = new List<TemperatureFormula>();
				}
				return this.temperatureFormulaList;
			}
			set { this.temperatureFormulaList = value; }
		}
	}


	/// <summary>
	/// CO2濃度計算式クラス
	/// </summary>
	public class CO2ConcentrationFormula
	{
		public static string ClassName
		{
			get
			{
				return new CO2ConcentrationFormula().GetType().Name;
			}
		}

		/// <summary>
		/// 温調に使うCO2濃度の計算式
		/// </summary>
		public string ControlExpression
		{
			get
			{
				// Forwards to the CvExpression field, whose ExpressionFunc recompiles on the next
				// read after this text changes.
				return this.controlExpression.Expression;
			}
			set
			{
				this.controlExpression.Expression = value;
			}
		}

		/// <summary>
		/// Created with the object, so the forwarding properties have a holder from construction;
		/// estimateExpression works the same way.
		/// </summary>
		private CvExpression<Func<double, double, double>> controlExpression = new CvExpression<Func<double, double, double>>();

		public Func<double, double, double> ControlExpressionFunc
		{
			get
			{
				return this.controlExpression.ExpressionFunc;
			}
		}

		/// <summary>
		/// 目標温度の推測に使うCO2濃度の計算式
		/// </summary>
		public string EstimateExpression
		{
			get
			{
				return this.estimateExpression.Expression;
			}
			set
			{
				this.estimateExpression.Expression = value;
			}
		}

		private CvExpression<Func<double, double, double>> estimateExpression = new CvExpression<Func<double, double, double>>();


		public Func<double, double, double> EstimateExpressionFunc
		{
			get
			{
				return this.estimateExpression.ExpressionFunc;
			}
		}
		/// <summary>
		/// Both attributes use the string conversion, so a missing one leaves its expression null,
		/// and its Func property then returns null rather than throwing.
		/// </summary>
		public static CO2ConcentrationFormula CreateInstance(XElement element,XNamespace ns)
		{
			CO2ConcentrationFormula obj = new CO2ConcentrationFormula();
			obj.ControlExpression = (string)element.Attribute(ns + XMLUtil.GetName(() => obj.ControlExpression));
			obj.EstimateExpression = (string)element.Attribute(ns + XMLUtil.GetName(() => obj.EstimateExpression));
			return obj;
		}

		/// <summary>
		/// SetAttributeValue with a null value removes or skips the attribute, so a null expression
		/// is omitted and reads back as null.
		/// </summary>
		public XElement GetXElement(XNamespace ns)
		{
			XElement element = new XElement(ns + ClassName);
			element.SetAttributeValue(ns + XMLUtil.GetName(() => this.ControlExpression), this.ControlExpression);
			element.SetAttributeValue(ns + XMLUtil.GetName(() => this.EstimateExpression), this.EstimateExpression);
			return element;
		}
	}

/// <summary>
/// Compiles an expression string into a delegate of type T on demand. T has to match the delegate
/// type of the parsed expression tree, or the cast in GetExpression throws.
/// </summary>
public class CvExpression<T>
{
	public string Expression { get; set; }
	string compiledExpression;
	T expressionFunc;

	T GetExpression(string lambda)
	{
		return ((System.Linq.Expressions.Expression<T>)CodeDom.GetExpressionFrom(lambda)).Compile();
	}

	/// <summary>
	/// Same lazy cache as TemperatureFormula: a repeated read costs one string comparison, and a
	/// null Expression yields default(T) without compiling.
	/// </summary>
	public T ExpressionFunc
	{
		get
		{
			if (!object.Equals(compiledExpression,this.Expression))
			{
				this.expressionFunc = GetExpression(this.Expression);
				compiledExpression = Expression;
			}
			return this.expressionFunc;
		}
	}

	/// <summary>
	/// Builds a fresh holder on every call, so the text is parsed and compiled each time; for
	/// example, Func(2.0, text) compiles text and returns the delegate's result for 2.0.
	/// </summary>
	public static double Func(double param,string expression)
	{
		var exp = new CvExpression<Func<double, double>>();
		exp.Expression = expression;
		return exp.ExpressionFunc(param);
	}
}

	public class BoolSetting
	{
		public static string ClassName
		{
			get
			{
				return new BoolSetting().GetType().Name;
			}
		}
		public string Name { get; set; }
		public bool Value { get; set; }

		public bool Default { get; set; }

		public static List<BoolSetting> CreateInstances(IEnumerable<XElement> elements, XNamespace ns)
		{
			var result = (from p in elements select CreateInstance(p, ns));
			if (result != null)
			{
				return result.ToList();
			}
			else
			{
				return null;
			}
		}
		/// <summary>
		/// A missing Name becomes null. A missing Value or Default throws, as does one whose text
		/// is not XML boolean text such as true, false, 1 or 0.
		/// </summary>
		public static BoolSetting CreateInstance(XElement element,XNamespace ns)
		{
			BoolSetting obj = new BoolSetting();
			obj.Name = (string)element.Attribute(ns + XMLUtil.GetName(() => obj.Name));
			obj.Value = (bool)element.Attribute(ns + XMLUtil.GetName(() => obj.Value));
			obj.Default = (bool)element.Attribute(ns + XMLUtil.GetName(() => obj.Default));
			return obj;
		}

		public XElement GetXElement(XNamespace ns)
		{
			XElement element = new XElement(ns + BoolSetting.ClassName);
			element.SetAttributeValue(ns + XMLUtil.GetName(() => this.Name), this.Name);
			element.SetAttributeValue(ns + XMLUtil.GetName(() => this.Value), this.Value);
			element.SetAttributeValue(ns + XMLUtil.GetName(() => this.Default), this.Default);
			return element;
		}

		/// <summary>
		/// Copies only Value and Default; Name is not carried into the item.
		/// </summary>
		public BoolSettingItemBase ConvertToBoolSettingItemBase()
		{
			return new BoolSettingItemBase() { Default = Default, Value = Value };
		}
	}



	public class NumericSetting
	{
		public static string ClassName
		{
			get
			{
				return new NumericSetting().GetType().Name;
			}
		}

		public static List<NumericSetting> CreateInstances(IEnumerable<XElement> elements, XNamespace ns)
		{
			var result = (from p in elements select CreateInstance(p, ns));
			if (result != null)
			{
				return result.ToList();
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Every attribute except Name is a required decimal. Nothing checks that Min &lt;= Max or
		/// that Value and Default lie between them.
		/// </summary>
		public static NumericSetting CreateInstance(XElement element,XNamespace ns)
		{
			NumericSetting obj = new NumericSetting();
			obj.Name = (string)element.Attribute(ns + XMLUtil.GetName(() => obj.Name));
			obj.Value = (decimal)element.Attribute(ns + XMLUtil.GetName(() => obj.Value));
			obj.Max = (decimal)element.Attribute(ns + XMLUtil.GetName(() => obj.Max));
			obj.Min = (decimal)element.Attribute(ns + XMLUtil.GetName(() => obj.Min));
			obj.Default = (decimal)element.Attribute(ns + XMLUtil.GetName(() => obj.Default));
			return obj;
		}

		public XElement GetXElement(XNamespace ns)
		{
			XElement element = new XElement(ns + ClassName);
			element.SetAttributeValue(ns + XMLUtil.GetName(() => this.Name), this.Name);
			element.SetAttributeValue(ns + XMLUtil.GetName(() => this.Value), this.Value);
			element.SetAttributeValue(ns + XMLUtil.GetName(() => this.Min), this.Min);
			element.SetAttributeValue(ns + XMLUtil.GetName(() => this.Max), this.Max);
			element.SetAttributeValue(ns + XMLUtil.GetName(() => this.Default), this.Default);
			return element;
		}

		public string Name { get; set; }
		public decimal Value { get; set; }
		public decimal Default { get; set; }

		public decimal Max { get; set; }
		public decimal Min { get; set; }
		/// <summary>
		/// Maps Min and Max onto Minimum and Maximum; Name is dropped.
		/// </summary>
		public NumericSettingItemBase<decimal> ConvertToNumericSettingItemBase()
		{
			return new NumericSettingItemBase<decimal>() { Default = Default, Value = Value, Minimum = Min, Maximum = Max };
		}
	}



	public class SampleTemperatureEstimator
	{
		public static string ClassName
		{
			get
			{
				return new SampleTemperatureEstimator().GetType().Name;
			}
		}

		public static List<SampleTemperatureEstimator> CreateInstances(IEnumerable<XElement> elements, XNamespace ns)
		{
			var result = (from p in elements select CreateInstance(p, ns));
			if (result != null)
			{
				return result.ToList();
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// DeviceType, Ch and VaryTemperature_degree are required. LensImmersion is optional and
		/// stays null when absent, and GetPriority then accepts every immersion mode.
		/// </summary>
		public static SampleTemperatureEstimator CreateInstance(XElement element,XNamespace ns)
		{
			SampleTemperatureEstimator obj = new SampleTemperatureEstimator();
			obj.DeviceType = (EPIDControlDeviceType)Enum.Parse(typeof(EPIDControlDeviceType), element.Attribute(ns + XMLUtil.GetName(() => obj.DeviceType)).Value);
			obj.Ch = (int)element.Attribute(ns + XMLUtil.GetName(() => obj.Ch));
			obj.VaryTemperature_degree = (decimal)element.Attribute(ns + XMLUtil.GetName(() => obj.VaryTemperature_degree));
			var attr = element.Attribute(ns + XMLUtil.GetName(() => obj.LensImmersion));
			if (attr != null)
			{
				obj.LensImmersion = (ImmersionType)Enum.Parse(typeof(ImmersionType), attr.Value);
			}
			return obj;
		}

		public XElement GetXElement(XNamespace ns)
		{
			XElement element = new XElement(ns + ClassName);
			element.SetAttributeValue(ns + XMLUtil.GetName(() => this.DeviceType), this.DeviceType);
			element.SetAttributeValue(ns + XMLUtil.GetName(() => this.Ch), this.Ch);
			element.SetAttributeValue(ns + XMLUtil.GetName(() => this.VaryTemperature_degree), this.VaryTemperature_degree);
			if (this.LensImmersion.HasValue)
			{
				element.SetAttributeValue(ns + XMLUtil.GetName(() => this.LensImmersion), this.LensImmersion);
			}
			return element;
		}
		/// <summary>
		/// ステージ温調か距離計温調
		/// </summary>
		public EPIDControlDeviceType DeviceType { get; set; }
		/// <summary>
		/// ステージ温調の場合は0,距離計温調の場合は温調ch番号
		/// </summary>
		public int Ch { get; set; }
		/// <summary>
		/// 目標値にかけるポジティブ係数値
		/// </summary>
		public decimal VaryTemperature_degree { get; set; }
		/// <summary>
		/// 液浸モード
		/// </summary>
		public ImmersionType? LensImmersion { get; set; }

		/// <summary>
		/// Returns null if this estimator names a different immersion mode, 1 if it names the given
		/// one, and 2 if it names none.
		/// </summary>
		public int? GetPriority(ImmersionType imm)
		{
			bool flag = false;
			if (this.LensImmersion != null)
			{
				if (this.LensImmersion != imm) return null;
				else
					flag = true;
			}

			int priority = 0;
			if (flag)
			{
				priority = 1;
			}
			else
			{
				priority = 2;
			}
			return priority;
		}

		/// <summary>
		/// Scales the gap between current and control temperature by VaryTemperature_degree. For
		/// example, control 25.0, current 25.4 and factor 0.5 give 0.2; a current below control
		/// gives a negative result.
		/// </summary>
		public decimal AddTargetTempEstimateValue(decimal controlTemp, decimal currentTemp)
		{
			return (currentTemp - controlTemp) * VaryTemperature_degree;
		}

	}



	/// <summary>
	/// Two tables count as equal when TemperatureControlBoardComparer finds their
	/// TemperatureControllerBoard values equal; no other member of the table is compared.
	/// </summary>
	public class EnvironmentTableComparer : IEqualityComparer<EnvironmentTable>
	{
		/// <summary>
		/// A new board comparer is made on each call; a null x or y throws NullReferenceException
		/// when its board is read.
		/// </summary>
		public bool Equals(EnvironmentTable x,EnvironmentTable y)
		{
			var comparer = new TemperatureControlBoardComparer();
			return comparer.Equals(x.TemperatureControllerBoard, y.TemperatureControllerBoard);
		}
		public int GetHashCode(EnvironmentTable obj)
		{
			return GetHashCode();
		}

	}


}
