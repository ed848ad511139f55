using System.Xml.Serialization;

namespace Welbetor.LS.ICM.IRobotService
{
    /// <summary>
    /// SiLA のパラメーターセット (SetParameters / GetParameters でやり取りする XML)。
    /// </summary>
    [XmlRoot("ParameterSet")]
    public class ParameterSet
    {
        [XmlElement("Parameter")]
        public Parameter[] Parameter { get; set; }
    }

    /// <summary>
    /// 名前付きのパラメーター 1 つ。値の要素名(ItemElementName)が値の型を表す
    /// (Boolean は bool、Int32 は int、ParaValue は文字列)。
    /// </summary>
    public class Parameter
    {
        [XmlAttribute]
        public string name { get; set; }

        [XmlAttribute]
        public AllowedType parameterType { get; set; }

        [XmlIgnore]
        public bool parameterTypeSpecified { get; set; }

        [XmlElement("Boolean", typeof(bool))]
        [XmlElement("Int32", typeof(int))]
        [XmlElement("ParaValue", typeof(string))]
        [XmlChoiceIdentifier(nameof(ItemElementName))]
        public object Item { get; set; }

        [XmlIgnore]
        public ItemChoiceType ItemElementName { get; set; }
    }

    /// <summary>
    /// パラメーターの値の要素名
    /// </summary>
    [XmlType(IncludeInSchema = false)]
    public enum ItemChoiceType
    {
        Boolean,
        Int32,
        ParaValue,
    }

    /// <summary>
    /// パラメーターの型
    /// </summary>
    public enum AllowedType
    {
        ParaBoolean,
        ParaInt32,
        ParaString,
    }

    /// <summary>
    /// SiLA の応答データ (GetParameters や ExecuteMethod が返す XML)。
    /// </summary>
    [XmlRoot("ResponseData")]
    public class ResponseData
    {
        [XmlElement("ParameterSet", typeof(ParameterSet))]
        public object[] Items { get; set; }
    }
}
