using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema {
	/// <summary>
	/// List of PostProcess
	/// </summary>
	[Serializable()]
	public class PostProcessList : List<PostProcess>, ICloneable {
		/// <summary>
		/// PostProcessList derives from List&lt;PostProcess&gt;; IsValid and
		/// IsSynchronizationWaiting are not written by GetElement or read by GetInstance.
		/// </summary>
		public const string Element_Name = "PostProcessList";

		bool isValid = true;
		bool isSynchronizationWaiting = true;

		public PostProcessList() { }

		/// <summary>
		/// Return whether PostProcess exits 1 or more is valid or not.
		/// </summary>
		public bool IsValid {
			get { return isValid; }
			set { isValid = value; }
		}

		/// <summary>
		/// Get whether synchronization waiting exists(true) in PostProcess or not(false)
		/// </summary>
		public bool IsSynchronizationWaiting {
			get { return isSynchronizationWaiting; }
			set { isSynchronizationWaiting = value; }
		}


		/// <summary>
		/// Enables or disables every post-process of type T.
		/// </summary>
		public void ChangeValidPostProcess<T>(bool isValid) where T : PostProcess {
			foreach (var item in this.OfType<T>()) {
				item.ChangeValidPostProcess(isValid);
			}
		}

		/// <summary>
		/// Takes over the post-processes and flags of source (copies of them), keeping this list
		/// object, which the protocol holds.
		/// </summary>
		public void CopyValue(PostProcessList source) {
			this.Clear();
			foreach (var item in source) {
				this.Add((PostProcess)item.Clone());
			}
			this.IsValid = source.IsValid;
			this.IsSynchronizationWaiting = source.IsSynchronizationWaiting;
		}

		public IEnumerable<PostProcess> GetPostProcess(Type type) {
			foreach (var item in this) {
				// The match uses the exact runtime type, so subclasses of the given type are not
				// returned.
				if (type == item.GetType()) {
					yield return item;
				}
			}
		}


		#region Mothods for Serialization to XElement
		/// <summary>
		/// Create PostProcessList based on the passed element
		/// </summary>
		/// <param name="element"></param>
		public static PostProcessList GetInstance(XElement element) {
			//Create an instance of a "PostProcessList"
			PostProcessList instance = new PostProcessList();

			//Set the values from the imported XML
			instance.SetValuesFromXElement(element, ICMSchemaUtil.NS);

			return instance;
		}

		/// <summary>
		/// Serialize an element of List of PostProcess
		/// </summary>
		/// <returns></returns>
		public XElement GetElement() {
			XElement element = new XElement(ICMSchemaUtil.NS + Element_Name);

			//Serialize each PostProcess
			for (int i = 0; i < this.Count; i++) {
				element.Add(this[i].GetElement());
			}

			return element;
		}

		private void SetValuesFromXElement(XElement element, XNamespace ns) {
			//To Initialize a List
			this.Clear();

			//Deserialize each PostProcess
			foreach (XElement eachElement in element.Elements()) {
				// Every child is passed on regardless of its name; entries for which
				// PostProcess.GetInstance returns null are skipped.
				PostProcess instance = PostProcess.GetInstance(eachElement);
				if (instance != null) {
					this.Add(instance);
				}
			}
		}

		#endregion

		/// <summary>
		/// Implement a clone method. it is called by Clone Method of ImagingScenario.
		/// </summary>
		/// <remarks>
		///  Define deep copy
		/// </remarks>
		/// <returns></returns>
		public object Clone() {
			// The new list starts with IsValid and IsSynchronizationWaiting at their default of
			// true, whatever the source holds.
			PostProcessList instance = new PostProcessList();
			foreach (var item in this) {
				instance.Add((PostProcess)item.Clone());
			}
			return instance;
		}
	}
}
