/*
 * Holds one priority-mode setting and converts it to and from an ImagingOption element whose
 * PriorityMode child, in the ICMSchemaUtil namespace, carries the enum name. GetElement writes
 * that name, SetValuesFromXElement parses it back, and Clone makes a memberwise copy.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema {
	[Serializable()]
	public class ImagingOption : ICloneable{
		public const string Element_Name = "ImagingOption";
		private EPriorityMode priorityMode;

		#region Properties
		public EPriorityMode PriorityMode{
			get { return priorityMode; }
			set { priorityMode = value; }
		}
		#endregion

		#region Methoms for ToString
		public override string ToString() {
			return PriorityMode.ToString();
		}
		#endregion

		#region Mothods for Serialization to XElement

		public static ImagingOption GetInstance(XElement element) {
			//Create an instance of a "ImagingOption"
			ImagingOption instance = new ImagingOption();

			//Set the values from the imported XML
			instance.SetValuesFromXElement(element, ICMSchemaUtil.NS);

			return instance;
		}
		public XElement GetElement() {
			XNamespace ns = ICMSchemaUtil.NS;

			XElement element = new XElement(ns + Element_Name);

			element.Add(new XElement(ns + "PriorityMode", PriorityMode));

			return element;
		}
		private void SetValuesFromXElement(XElement element, XNamespace ns) {
			// The PriorityMode child is required, and Enum.Parse here is case-sensitive, so the
			// text must be an exact member name as GetElement writes it.
			PriorityMode = (EPriorityMode)Enum.Parse(typeof(EPriorityMode), element.Element(ns + "PriorityMode").Value);
		}
		#endregion

		/// <summary>
		/// Generate an instance "ImagingOption" defined by default
		/// </summary>
		/// <returns></returns>
		public static ImagingOption GenDefault() {
			ImagingOption instance = new ImagingOption() {
				PriorityMode = EPriorityMode.ZStakingPriority
			};
			return instance;

		}

		/// <summary>
		/// The only field is an enum value, so a memberwise copy is fully independent of the
		/// original.
		/// </summary>
		public object Clone() {
			return this.MemberwiseClone() as ImagingOption;
		}
	}
}
