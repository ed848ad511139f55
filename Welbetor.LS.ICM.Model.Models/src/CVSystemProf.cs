using Welbetor.LS.ICM.Models.ModelData.Schema;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// Holds the instrument and computer profile, together with the firmware query lists and the
    /// answers stored in them.
    /// </summary>
    [System.SerializableAttribute()]
    public class CVSystemProf
    {
        /// <summary>
        /// Each entry is a firmware command header. The number is the channel count: one ChVal is
        /// made per channel, numbered from 1. Entries made without a count get a single channel
        /// numbered 0. The lists are built per instance, so changing one profile's answers does not
        /// affect another profile.
        /// </summary>
        private List<FirmQueryItem> firmVersions = new List<FirmQueryItem>
        {
            new FirmQueryItem("SYS_VER") { Type="MpuVer", Description="Master1" },
            new FirmQueryItem("ST_VER", 2) { Type = "MpuVer", Description="Slave1,7" },
            new FirmQueryItem("ZM_VER") { Type="MpuVer", Description="Slave2" },
            new FirmQueryItem("MSREV_VER") { Type = "MpuVer", Description="Slave4" },
            new FirmQueryItem("FW_VER") { Type="MpuVer", Description="Slave5" },
            new FirmQueryItem("PT_VER", 2) { Type = "MpuVer", Description="Slave6,8" },
            new FirmQueryItem("TC_VER") { Type="MpuVer", Description="Master2" },
            new FirmQueryItem("SI_VER") { Type="MpuVer", Description="Master3" },
            new FirmQueryItem("SYS_BUILDTIME"),
        };

        /// <summary>
        /// The ",n" in the motor pulse headers is part of the header text itself. There are twelve
        /// separate entries, one per motor, each with 7 channels.
        /// </summary>
        private List<FirmQueryItem> firmQueryItems = new List<FirmQueryItem>
        {
            new FirmQueryItem("SYS_BDREV") { Description="Main board revision" },
            new FirmQueryItem("SYS_PORTTYPE", 2),
            new FirmQueryItem("SYS_DMNAME", 1),
            new FirmQueryItem("SYS_BANAME", 6),
            new FirmQueryItem("SYS_AFTYPE"),
            new FirmQueryItem("AF_REV") { Description = "Auto focus unit revision" },
            new FirmQueryItem("SYS_BFITYPE"),
            new FirmQueryItem("SYS_BFITHRESHH"),
            new FirmQueryItem("SYS_BFITHRESHL"),
            new FirmQueryItem("SYS_CAMERATYPE", 2),
            new FirmQueryItem("SYS_CAMERASN", 2),
            new FirmQueryItem("SYS_LASERTYPE", 3),
            new FirmQueryItem("SYS_LASERSN", 3),
            new FirmQueryItem("SYS_LASERTHRESHH", 3),
            new FirmQueryItem("SYS_LASERTHRESHL", 3),
            new FirmQueryItem("SYS_MOTOREXIST", 12),
            new FirmQueryItem("SYS_MOTORINITPOS", 12),
            new FirmQueryItem("SYS_MOTORINITSPEED", 12),
            new FirmQueryItem("SYS_MOTORPOSPULSE,1",7),
            new FirmQueryItem("SYS_MOTORPOSPULSE,2",7),
            new FirmQueryItem("SYS_MOTORPOSPULSE,3",7),
            new FirmQueryItem("SYS_MOTORPOSPULSE,4",7),
            new FirmQueryItem("SYS_MOTORPOSPULSE,5",7),
            new FirmQueryItem("SYS_MOTORPOSPULSE,6",7),
            new FirmQueryItem("SYS_MOTORPOSPULSE,7",7),
            new FirmQueryItem("SYS_MOTORPOSPULSE,8",7),
            new FirmQueryItem("SYS_MOTORPOSPULSE,9",7),
            new FirmQueryItem("SYS_MOTORPOSPULSE,10",7),
            new FirmQueryItem("SYS_MOTORPOSPULSE,11",7),
            new FirmQueryItem("SYS_MOTORPOSPULSE,12",7),
            new FirmQueryItem("SYS_OBJNAME", 6),
            new FirmQueryItem("SYS_OBJSN", 6),
            new FirmQueryItem("SYS_OBJMAG", 6),
            new FirmQueryItem("SYS_OBJHEATERTYPE", 6),
            new FirmQueryItem("SYS_OBJCRINGTYPE", 6),
            new FirmQueryItem("SYS_OBJPT100R", 6),
            new FirmQueryItem("SYS_OBJPIDP", 6),
            new FirmQueryItem("SYS_OBJPIDI", 6),
            new FirmQueryItem("SYS_OBJPIDD", 6),
            new FirmQueryItem("TC_DAMODE", 1){ Description = "Temperature control mode.If No 2 please correct to No 0" },
        };

        /// <summary>
        /// These queries are kept apart from FirmQueryItems, so they can be sent on their own.
        /// </summary>
        private List<FirmQueryItem> firmQueryItemsSI = new List<FirmQueryItem>
        {
            new FirmQueryItem("SYS_SITYPE"),
            new FirmQueryItem("SYS_SISN"),
            new FirmQueryItem("SYS_SIPT100R", 3),
            new FirmQueryItem("SYS_SIPIDP", 2),
            new FirmQueryItem("SYS_SIPIDI", 2),
            new FirmQueryItem("SYS_SIPIDD", 2),
            new FirmQueryItem("SYS_SIOFFSET"),
        };

        /// <summary>
        /// Create instance.
        /// </summary>
        public CVSystemProf()
        {
        }

        /// <summary>
        /// Gets or sets the company name.
        /// </summary>
        public string Company { get; set; }

        /// <summary>
        /// Gets or sets the product name.
        /// </summary>
        public string ProductName { get; set; }

        /// <summary>
        /// Gets or sets the product ID.
        /// </summary>
        public string ProductID { get; set; }

        /// <summary>
        /// Gets or sets the serial number.
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// Gets or sets the soft version.
        /// </summary>
        public string SoftVersion { get; set; }

        /// <summary>
        /// Gets or sets the firm version.
        /// </summary>
        public string FirmVersion { get; set; }

        /// <summary>
        /// Gets or sets the computer name.
        /// </summary>
        public string ComputerName { get; set; }

        /// <summary>
        /// Gets or sets the computer disk free.
        /// </summary>
        public string DiskFree { get; set; }

        /// <summary>
        /// Gets or sets the OS version.
        /// </summary>
        public string OSVersion { get; set; }

        /// <summary>
        /// Gets or sets the processor count.
        /// </summary>
        public int ProcessorCount { get; set; }

        /// <summary>
        /// Gets or sets the version of .NET framework.
        /// </summary>
        public string FrameworkVer { get; set; }

        /// <summary>
        /// Gets or sets the power on time of computer.
        /// </summary>
        public string ComputerPowerOnTime { get; set; }

        /// <summary>
        /// Gets or sets the the operating system on 64-bit.
        /// </summary>
        public bool Is64BitOperatingSystem { get; set; }

        /// <summary>
        /// Gets or sets the the current process on 64-bit.
        /// </summary>
        public bool Is64BitProcess { get; set; }

        /// <summary>
        /// Gets or sets the user name
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the user domain name
        /// </summary>
        public string UserDomainName { get; set; }

        /// <summary>
        /// Gets or sets the Workingset [MB]
        /// </summary>
        public double Workingset_mb { get; set; }

        /// <summary>
        /// Gets or sets the the amount of physical memory, in bytes, allocated for the operating system. [MB]
        /// </summary>
        public double TotalPhysicalMem_mb { get; set; }

        /// <summary>
        /// Gets or sets the the amount of physical memory, in bytes, available for the operating system to use. [MB]
        /// </summary>
        public double AvailPhysicalMem_mb { get; set; }

        /// <summary>
        /// Gets or sets the the stage center position x. [pulse]
        /// </summary>
        public int StageCenterX_pulse { get; set; }

        /// <summary>
        /// Gets or sets the the stage center position y. [pulse]
        /// </summary>
        public int StageCenterY_pulse { get; set; }

        /// <summary>
        /// Gets or sets the created date time
        /// </summary>
        public DateTime Created { get; set; }

        /// <summary>
        /// Gets or sets the Equipment status
        /// </summary>
        public EEcquipmentStatus EcquipmentStatus { get; set; }

        /// <summary>
        /// Gets or sets the system setting.
        /// </summary>
        public SystemSetting SystemSetting { get; set; }

        /// <summary>
        /// Gets or sets the measurement context.
        /// </summary>
        public MeasurementContext MeasurementContext { get; set; }

        /// <summary>
        /// Gets or sets the list of firm versions.
        /// </summary>
        [XmlIgnore]
        public List<FirmQueryItem> FirmVersions { get => firmVersions; set => firmVersions = value; }

        /// <summary>
        /// XML form of FirmVersions. The whole list is replaced when read, so the defaults are not kept.
        /// </summary>
        [XmlArray("FirmVersions")]
        public FirmQueryItem[] FirmVersionsXml { get => firmVersions?.ToArray(); set => firmVersions = value == null ? null : new List<FirmQueryItem>(value); }

        /// <summary>
        /// Gets or sets the list of firm queries.
        /// </summary>
        [XmlIgnore]
        public List<FirmQueryItem> FirmQueryItems { get => firmQueryItems; set => firmQueryItems = value; }

        /// <summary>
        /// XML form of FirmQueryItems. The whole list is replaced when read, so the defaults are not kept.
        /// </summary>
        [XmlArray("FirmQueryItems")]
        public FirmQueryItem[] FirmQueryItemsXml { get => firmQueryItems?.ToArray(); set => firmQueryItems = value == null ? null : new List<FirmQueryItem>(value); }

        /// <summary>
        /// Gets or sets the list of firm queries.
        /// </summary>
        [XmlIgnore]
        public List<FirmQueryItem> FirmQueryItemsSI { get => firmQueryItemsSI; set => firmQueryItemsSI = value; }

        /// <summary>
        /// XML form of FirmQueryItemsSI. The whole list is replaced when read, so the defaults are not kept.
        /// </summary>
        [XmlArray("FirmQueryItemsSI")]
        public FirmQueryItem[] FirmQueryItemsSIXml { get => firmQueryItemsSI?.ToArray(); set => firmQueryItemsSI = value == null ? null : new List<FirmQueryItem>(value); }
    }

    /// <summary>
    /// One firmware query and its answer for each channel. CmdHeader and Ch are written as XML
    /// attributes, and the values are written as elements.
    /// </summary>
    [System.SerializableAttribute()]
    public class FirmQueryItem
    {
        /// <summary>
        /// Create new instance.
        /// </summary>
        public FirmQueryItem()
        {
        }

        /// <summary>
        /// Create new instance.
        /// </summary>
        public FirmQueryItem(string header)
        {
            // A header-only item has one channel numbered 0. The (header, ch) constructor numbers
            // channels from 1 instead.
            this.CmdHeader = header;
            this.ChVals = new ChVal[1] { new ChVal() { Ch = 0 } };
        }

        /// <summary>
        /// Create new instance.
        /// </summary>
        public FirmQueryItem(string header, int ch)
        {
            this.CmdHeader = header;
            // A count of 0 is treated as 1, so every item has at least one ChVal and Ch0 does not
            // go out of range. For example, ch 0 gives a single ChVal with Ch = 1. A negative
            // count makes the array allocation throw.
            int chCount = ch == 0 ? 1 : ch;
            this.ChVals = new ChVal[chCount];
            for (int i = 0; i < chCount; i++)
            {
                // Channel numbers start at 1, so ch 3 gives Ch values 1, 2 and 3.
                this.ChVals[i] = new ChVal() { Ch = i + 1 };
            }
        }

        /// <summary>
        /// Gets or sets the firm command header.
        /// </summary>
        [XmlAttribute]
        public string CmdHeader { get; set; }

        /// <summary>
        /// Gets or sets the firm type string.
        /// </summary>
        [XmlAttribute]
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the firm query response of each channel.
        /// </summary>
        public ChVal[] ChVals { get; set; }

        /// <summary>
        /// Gets the firm query response of ch0.
        /// </summary>
        [XmlIgnore]
        public ChVal Ch0 { get { return this.ChVals[0]; } }

        /// <summary>
        /// Free text that is shown with the query. It is written as an element, not an attribute.
        /// </summary>
        public string Description { get; set; }
    }

    [System.SerializableAttribute()]
    public class ChVal
    {
        /// <summary>
        /// Create new instance.
        /// </summary>
        public ChVal()
        {
        }

        /// <summary>
        /// Gets or sets the channel.
        /// </summary>
        [XmlAttribute]
        public int Ch { get; set; }

        /// <summary>
        /// Gets or sets the query result string.
        /// </summary>
        public string Value { get; set; }
    }
}
