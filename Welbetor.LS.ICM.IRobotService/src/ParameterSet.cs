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
    /// 名前付きのパラメーター 1 つ。
    /// </summary>
    public class Parameter
    {
        [XmlAttribute]
        public string name { get; set; }

        public object Item { get; set; }
    }
}
