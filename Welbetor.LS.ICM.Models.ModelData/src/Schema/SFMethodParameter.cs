using System;
using System.Xml.Linq;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// How one observation method is acquired for the software (image) focus: the acquisition
    /// parameters of a focus step, kept in the SFParameter element under this name.
    /// </summary>
    [Serializable]
    public class SFMethodParameter : AcquisitionMethodParameter
    {
        public new const string Element_Name = "SFMethodParameter";

        public static new SFMethodParameter GetInstance(XElement element)
        {
            var parameter = new SFMethodParameter();
            parameter.SetValues(element);
            return parameter;
        }

        public new XElement GetElement()
        {
            return this.GetElement(Element_Name);
        }
    }
}
