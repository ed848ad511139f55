using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Util;
using Xunit;

namespace ICM.Tests.ModelData
{
    public class PrimitiveTests
    {
        private static readonly XNamespace NS = ICMSchemaUtil.NS;

        [Fact]
        public void PathData_KeepsOptionalAttributesOutWhenNullAndReadsTheTextAsThePath()
        {
            var path = new PathData { Target = ETargetFolder.User, Value = "Containers\\A.xml", DataVersion = "2.0" };
            XElement element = path.GetElement("ContainerPath");
            Assert.Null(element.Attribute(NS + "Name"));
            Assert.Null(element.Attribute(NS + "DataHash"));

            PathData back = PathData.GetInstance(element);
            Assert.Equal(ETargetFolder.User, back.Target);
            Assert.Equal("Containers\\A.xml", back.Value);
            Assert.Equal("2.0", back.DataVersion);
            Assert.Null(back.Name);
            Assert.Equal(path.GetHashCode(), back.GetHashCode());

            Assert.Equal(string.Empty, PathData.GetInstance(new XElement(NS + "P", new XAttribute(NS + "Target", "System"))).Value);
        }

        [Fact]
        public void ValueData_TypedElementNamesLeadBackToTheRightFactory()
        {
            var flag = new ValueData<bool> { Name = "Fill", Value = true };
            XElement element = flag.GetElement();
            Assert.Equal(ValueData.BoolElement_Name, element.Name.LocalName);
            Assert.Equal("true", element.Value);

            IValueData back = ValueData.Get_Instance_Function_Dic[element.Name.LocalName](element);
            Assert.Equal(typeof(bool), back.ValueType);
            Assert.Equal(true, back.ValueObj);
            Assert.Equal("Fill", back.Name);

            var size = new ValueData<decimal> { Name = "Size", Value = 2.5M };
            Assert.Equal(2.5M, ValueData<decimal>.GetInstance(size.GetElement("Param")).Value);
            Assert.Equal("Value", new ValueData<DayOfWeek> { Value = DayOfWeek.Monday }.GetElement().Name.LocalName);
        }

        [Fact]
        public void ValueData_NestedRangeIsWrittenAsAChildAndClonedDeeply()
        {
            var range = new ValueData<MinMax<int>> { Name = "Area", Value = new MinMax<int> { Min = 10, Max = 200 } };
            XElement element = range.GetElement();
            Assert.Equal(ValueData.MinMaxIntElement_Name, element.Name.LocalName);
            Assert.NotNull(element.Element(NS + ValueData<int>.SubElement_Name));

            var back = (ValueData<MinMax<int>>)ValueData.Get_Instance_Function_Dic[element.Name.LocalName](element);
            Assert.Equal(10, back.Value.Min);
            Assert.Equal(200, back.Value.Max);

            var clone = (ValueData<MinMax<int>>)range.Clone();
            clone.Value.Max = 5;
            Assert.Equal(200, range.Value.Max);
        }
    }
}
