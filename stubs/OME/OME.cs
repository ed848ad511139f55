// Stand-in for the OME-XML data model (the root element of an OME metadata document). Only the
// type that the program's files name is here; it holds none of the schema's content.
using System.Xml.Serialization;

namespace OME
{
    /// <summary>
    /// Root of an OME-XML metadata document (schema 2012-06).
    /// </summary>
    [XmlRoot("OME", Namespace = "http://www.openmicroscopy.org/Schemas/OME/2012-06")]
    public class OME
    {
    }
}
