using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace FirmwareManagementToolLib
{
    public class SsnXml
    {
        /// <summary>
        /// Writes ssn.xml: an SSN element holding each image's FirmwareImage element, in list order.
        /// </summary>
        public static bool CreateSsnXml(List<FirmwareData> firmwareDatas, string outputFolder)
        {
            return FirmwareManagementToolLib.Try(() =>
                new XElement("SSN", firmwareDatas.Select(f => XElement.Parse(f.GetImageInformation(true))))
                    .Save(FirmwareManagementToolLib.OutputPath(outputFolder, "ssn.xml")));
        }
    }
}
