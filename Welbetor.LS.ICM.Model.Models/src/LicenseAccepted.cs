/*
 * Holds the license versions the user has accepted, stored as Ver elements; Initialize returns an
 * empty instance whenever Serializer loading yields null.
 */
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Model.Models
{
    [System.Serializable]
    public class LicenseAccepted
    {
        internal static LicenseAccepted Initialize(string fileName)
        {
            var obj = Serializer<LicenseAccepted>.Load(fileName);
            if (obj == null)
            {
                obj = new LicenseAccepted();
            }
            return obj;
        }
        

        [System.Xml.Serialization.XmlElement("Ver")]
        public string[] Ver { get; set; }
    }
}
