/*
 * Holds the settings of one CVPP post-process step and converts them to and from XML in the
 * ICMSchemaUtil namespace. The settings are whether result files are copied, moved or left alone,
 * a destination folder, whether to send to analysis, and which protocol names to send. GetInstance
 * builds an empty object and fills it through SetValuesFromXElement, which runs the base reader
 * first and then reads the CVPPParameter child. GetElement mirrors this by writing the base values
 * and then that child. HasMoveAction gates the base flags in GetIsSynchronizationWaiting and
 * IsCloseMeasurementData. Two static checks validate a move-action string and a destination folder
 * before they are applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;
using System.IO;

namespace Welbetor.LS.ICM.Models.ModelData.Schema {
	/// <summary>
	/// Class for defining parameter of CVPP file
	/// </summary>
	[Serializable()]
	public class CVPPPostProcess : PostProcess {

		public const string Element_Name = "CVPPPostProcess";

		/// <summary>
		/// Child element that carries the CVPP-specific attributes and the nested protocol list;
		/// SetValuesFromXElement looks it up by this name.
		/// </summary>
		public const string Parameter_Element_Name = "CVPPParameter";
		public const string Send_Protocol_List_Element_Name = "SendProtocolList";
		public const string Send_Protocol_Element_Name = "SendProtocol";

		/// <summary>
		/// Has no initializer, so a plain new instance holds the enum's default value; GenDefault
		/// and UpdateOfPastMode set Nothing explicitly.
		/// </summary>
		private CVPPFileMoveAction fileMoveAction;
		/// <summary>
		/// Starts as an empty string; the writer omits the DestFolder attribute only for null, so
		/// an empty string is still written.
		/// </summary>
		private string destFolder = "";
		/// <summary>
		/// True for a bare constructor, whereas GenDefault and UpdateOfPastMode both set it to
		/// false.
		/// </summary>
		private bool toAnalysis = true;
		private List<string> sendProtocolList = new List<string>();

		#region Properties

		public CVPPFileMoveAction FileMoveAction {
			get { return fileMoveAction; }
			set { fileMoveAction = value; }
		}

		/// <summary>
		///  To get the result folder
		/// </summary>
		public string DestFolder{
			get { return destFolder; }
			set { destFolder = value; }
		}

		/// <summary>
		/// Send flag to analysis or not
		/// </summary>
		public bool ToAnalysis{
			get { return toAnalysis; }
			set { toAnalysis = value; }

		}

		/// <summary>
		/// Name of Protocol in Protocol
		/// </summary>
		public List<string> SendProtocolList {
			get { return sendProtocolList; }
			set { sendProtocolList = value; }
		}

		/// <summary>
		/// Get whether Copying or moving exists(true) or not nothing(false)
		/// </summary>
		public bool HasMoveAction {
			// True for Copy or Move, i.e. for any value other than Nothing.
			get { return fileMoveAction != CVPPFileMoveAction.Nothing; }
		}

		/// <summary>
		/// Get whether deleting(true) source on copying or not(false)
		/// </summary>
		public bool RemoveSource {
			// Only Move deletes the source; Copy keeps it.
			get { return fileMoveAction == CVPPFileMoveAction.Move; }
		}


		#endregion

		#region method

		public override bool GetIsSynchronizationWaiting() {
			// The base waiting flag counts only when files are actually copied or moved.
			return IsSynchronizationWaiting && HasMoveAction;
		}

		public override bool IsCloseMeasurementData() {
			// The step closes measurement data only when it is enabled and also copies or moves
			// files.
			return IsValid && HasMoveAction;
		}

		public override void UpdateOfPastMode() {
			// Turns the step off entirely; DestFolder and SendProtocolList are left as they are.
			IsValid = false;
			FileMoveAction = CVPPFileMoveAction.Nothing;
			ToAnalysis = false;
		}


		public override string ToJobStartMessage() {
			StringBuilder sb = new StringBuilder();
			if (HasMoveAction) {
				sb.Append("Mode:" + FileMoveAction.ToString() +", ");
			}
			if (ToAnalysis) {
				sb.Append("Analysis:");
				foreach (string s in SendProtocolList) {
					sb.Append(s + ", ");
				}
			}
			// Every appended piece ends in ", ", so the last two characters are cut. For example,
			// Move with analysis of P1 builds "Mode:Move, Analysis:P1, " and returns "Mode:Move,
			// Analysis:P1". When nothing was appended, the empty builder is returned whole.
			if (sb.Length - 2 <= 0) {
				return sb.ToString();
			}
			return sb.ToString(0, sb.Length - 2);
		}


		public static bool CanSetFileMoveAction(string fileMoveAction, out string message) {
			bool canSet = true;
			message = null;

			//ファイルタイプが定義にある文字列と合致するかどうか
			string _fileMoveAction = fileMoveAction.ToLower();
			// Matching is case-insensitive through ToLower, so "MOVE" or "copy" pass. On a match
			// the empty branch leaves canSet true and message null.
			if (_fileMoveAction == CVPPFileMoveAction.Copy.ToString().ToLower()
				|| _fileMoveAction == CVPPFileMoveAction.Move.ToString().ToLower()
				|| _fileMoveAction == CVPPFileMoveAction.Nothing.ToString().ToLower()) {
			}
			else {
				message = "fileMoveAction : " + fileMoveAction + " contains characters that cannot be used in the file move action.";
				canSet = false;
			}
			return canSet;
		}

		public static bool CanSetFolderDestination(string path, int maxFolderLength, out string message) {
			// Length is counted in UTF-8 bytes, not characters. For example, "C:\データ" is 6
			// characters but 12 bytes, because each kana takes 3 bytes.
			if (path != null && System.Text.Encoding.UTF8.GetByteCount(path) > maxFolderLength) {
				message = "Folder name is too long.";
				return false;
			}

			//フォルダ名に使えない文字が含まれていないかチェック
			DirectoryInfo directoryInfoResult = string.IsNullOrEmpty(path) ? null : new DirectoryInfo(path);
			DirectoryInfo directoryInfo = directoryInfoResult;
			bool existsWritablefolder;
			string resultPath;
			// Rejects null, empty and drive-root paths, since a root DirectoryInfo has no Parent.
			if ((path == null) || (path == "") || directoryInfoResult.Parent == null) {
				string displayPath = path == null ? "none" : path;
				message = "[" + displayPath + "] is not valid directory.";
				return false;
			}

			existsWritablefolder = false;
			// Walks from the given folder upward and stops before the root, skipping levels that
			// do not exist. An existing level fails if it holds ImagingResult.xml. The first
			// existing level must also pass FolderUtil.CheckAccessFolder; after that, higher
			// levels get only the ImagingResult.xml check.
			while (directoryInfo.Parent != null) {
				if (directoryInfo.Exists) {
					bool containsImageData = File.Exists(Path.Combine(directoryInfo.FullName, "ImagingResult.xml"));

					if (containsImageData) {
						message = "[" + path + "] is not valid directory.";
						return false;
					}
					if (!existsWritablefolder) {
						if (FolderUtil.CheckAccessFolder(directoryInfo.FullName, out resultPath)) {
							existsWritablefolder = true;
						}
						else {
							message = "[" + path + "]  is not valid directory.";
							return false;
						}
					}
				}
				directoryInfo = directoryInfo.Parent;
			}
			// After the loop directoryInfo is the root. If no existing level was found below it,
			// the root itself must pass the access check; for "D:\a\b" with neither a nor b
			// present, D:\ is checked.
			if (!existsWritablefolder && !FolderUtil.CheckAccessFolder(directoryInfo.FullName, out resultPath)) {
				message = "[" + path + "]  is not valid directory.";
				return false;
			}
			message = null;
			return true;
		}


		#endregion

		#region Mothods for Serialization to XElement

		public static CVPPPostProcess GetInstance(XElement element) {
			//Create an instance of a "CVPPPostProcess"
			CVPPPostProcess instance = new CVPPPostProcess();

			//Set the values from the imported XML
			instance.SetValuesFromXElement(element, ICMSchemaUtil.NS);

			return instance;
		}

		public override XElement GetElement() {
			XNamespace ns = ICMSchemaUtil.NS;

			XElement element = new XElement(ns + Element_Name);

			SetValuesToXElement(element, ns);

			return element;
		}

		protected override void SetValuesToXElement(XElement element, XNamespace ns) {
			base.SetValuesToXElement(element, ns);

			element.Add(GetEelementCVPPParameter(ns));
		}

		/// <summary>
		/// The CVPPParameter child is required, because the parameter reader reads its attributes
		/// directly.
		/// </summary>
		protected override void SetValuesFromXElement(XElement element, XNamespace ns) {
			//Set the values for Base Element
			base.SetValuesFromXElement(element, ns);

			SetValuesFromXElementCVPPParameter(element.Element(ns + Parameter_Element_Name), ns);
		}

		private XElement GetEelementCVPPParameter(XNamespace ns) {
			XElement element = new XElement(ns + Parameter_Element_Name);

			// The enum is written by name, which Enum.Parse reads back in
			// SetValuesFromXElementCVPPParameter; that parse is case-sensitive.
			element.SetAttributeValue(ns + "FileMoveAction", fileMoveAction);
			if (destFolder != null) {
				element.SetAttributeValue(ns + "DestFolder", destFolder);
			}
			element.SetAttributeValue(ns + "ToAnalysis", toAnalysis);
			element.Add(GetEelementSendProtocolList(ns));

			return element;
		}

		private void SetValuesFromXElementCVPPParameter(XElement element, XNamespace ns) {
			FileMoveAction = (CVPPFileMoveAction)Enum.Parse(typeof(CVPPFileMoveAction), element.Attribute(ns + "FileMoveAction").Value);
			ToAnalysis = (bool)element.Attribute(ns + "ToAnalysis");
			// DestFolder is optional; when the attribute is missing, the current value (an empty
			// string on a fresh instance) stays.
			XAttribute destFolderAtt = element.Attribute(ns + "DestFolder");
			if (destFolderAtt != null) {
				DestFolder = (string)destFolderAtt;
			}
			SetValuesFromXElementSendProtocolList(element.Element(ns + Send_Protocol_List_Element_Name), ns);
		}



		/// <summary>
		/// A null list still produces an empty SendProtocolList element, which reads back as an
		/// empty list rather than null.
		/// </summary>
		private XElement GetEelementSendProtocolList(XNamespace ns) {
			XElement element = new XElement(ns + Send_Protocol_List_Element_Name);

			//Serialize each SendProtocol
			if (sendProtocolList != null) {
				foreach (string eachSendProtocol in sendProtocolList) {
					XElement eachSendProtocolElement = new XElement(ns + Send_Protocol_Element_Name);
					eachSendProtocolElement.SetAttributeValue(ns + "Name", eachSendProtocol);
					element.Add(eachSendProtocolElement);
				}
			}
			return element;
		}

		private void SetValuesFromXElementSendProtocolList(XElement element, XNamespace ns) {
			// The list is replaced rather than appended to, so reading twice does not duplicate
			// entries.
			SendProtocolList = new List<string>();

			//Deserialize each SendProtocol
			foreach (XElement eachSendProtocol in element.Elements(ns + Send_Protocol_Element_Name)) {
				// A SendProtocol without a Name attribute adds a null entry, since the string cast
				// of a missing attribute yields null.
				string eachSendProtocolName = (string)eachSendProtocol.Attribute(ns + "Name");
				SendProtocolList.Add(eachSendProtocolName);
			}
		}

		#endregion

		/// <summary>
		/// Generate an instance "CVPPPostProcess" defined by default
		/// </summary>
		/// <returns></returns>
		public static CVPPPostProcess GenDefault() {
			// The default is disabled, not waiting, with no move and no analysis; DestFolder stays
			// "" and the protocol list stays empty.
			CVPPPostProcess instance = new CVPPPostProcess() {
				IsValid = false,
				IsSynchronizationWaiting = false,
				FileMoveAction = CVPPFileMoveAction.Nothing,
				ToAnalysis = false,
			};
			return instance;

		}
		public override object Clone() {
			CVPPPostProcess instance = this.MemberwiseClone() as CVPPPostProcess;
			base.SetValue(instance);
			// MemberwiseClone shares the list reference, so a fresh list is built to keep protocol
			// edits on the clone from reaching this instance.
			instance.sendProtocolList = new List<string>();
			foreach (var item in this.sendProtocolList) {
				instance.sendProtocolList.Add(item);
			}
			return instance;
		}
	}
}
