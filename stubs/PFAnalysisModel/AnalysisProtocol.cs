// Stand-in for CellPathfinder's analysis protocol model, written from the program's callers: a
// protocol file (XML) holds the imaging analysis (the objects it detects, the link trees that
// relate them and the gates that split the linked objects) and the channel setting (the Z the
// analysis runs on).
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Welbetor.LS.PFAnalysis.Model
{
    /// <summary>A CellPathfinder analysis protocol</summary>
    public class AnalysisProtocol
    {
        public ImagingAnalysisProtocol ImagingAnalysisProtocol { get; set; } = new ImagingAnalysisProtocol();

        public ChannelSetting ChannelSetting { get; set; } = new ChannelSetting();

        /// <summary>
        /// Reads the protocol file at path (settings: how the XML is read, null for the defaults;
        /// shareRead: let other programs keep the file open for writing while it is read).
        /// </summary>
        public static AnalysisProtocol Load(string path, XmlReaderSettings settings, bool shareRead)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, shareRead ? FileShare.ReadWrite : FileShare.Read))
            using (var reader = XmlReader.Create(stream, settings ?? new XmlReaderSettings()))
            {
                return (AnalysisProtocol)new XmlSerializer(typeof(AnalysisProtocol)).Deserialize(reader);
            }
        }

        /// <summary>Writes the protocol file at path</summary>
        public void Save(string path)
        {
            using (var stream = File.Create(path))
            {
                new XmlSerializer(typeof(AnalysisProtocol)).Serialize(stream, this);
            }
        }
    }

    /// <summary>The imaging analysis: detected objects, link trees and gates</summary>
    public class ImagingAnalysisProtocol
    {
        public List<ObjectDetectSetting> ObjectDetectSettingList { get; set; } = new List<ObjectDetectSetting>();

        public List<ObjectLinkSetting> ObjectLinkSettingList { get; set; } = new List<ObjectLinkSetting>();

        public GateSettingList GateSettingList { get; set; } = new GateSettingList();
    }

    /// <summary>An object the analysis detects</summary>
    public class ObjectDetectSetting
    {
        public string Name { get; set; }

        public string Caption { get; set; }
    }

    /// <summary>A link tree: a root object and the nodes linked under it (each names its parent)</summary>
    public class ObjectLinkSetting
    {
        public string Name { get; set; }

        public string Caption { get; set; }

        public RootLinkSetting RootLinkSetting { get; set; } = new RootLinkSetting();

        public List<SubLinkSetting> SubLinkSettingList { get; set; } = new List<SubLinkSetting>();
    }

    /// <summary>The root node of a link tree (an object itself)</summary>
    public class RootLinkSetting
    {
        public string Name { get; set; }

        public string Caption { get; set; }

        /// <summary>Name of the object the node stands for</summary>
        public string TrgetNode { get; set; }
    }

    /// <summary>A node linked to its parent node by a link method</summary>
    public class SubLinkSetting
    {
        public string Name { get; set; }

        public string Caption { get; set; }

        /// <summary>Name of the object the node stands for</summary>
        public string TrgetNode { get; set; }

        /// <summary>Name of the node the link goes to</summary>
        public string LinkNode { get; set; }

        /// <summary>Name of the parent node</summary>
        public string ParentNode { get; set; }

        public RelationshipType Relationship { get; set; }

        public ImagingMethod ImagingMethod { get; set; } = new ImagingMethod();
    }

    /// <summary>How many objects of a node one parent object links</summary>
    public enum RelationshipType
    {
        OneToOne,
        OneToMany,
    }

    /// <summary>The link method of a node</summary>
    public class ImagingMethod
    {
        public LinkMethodName MethodName { get; set; }

        public string OutputObjectName { get; set; }
    }

    /// <summary>Link methods: the node's objects inside, or near, their parent object, one or many each</summary>
    public enum LinkMethodName
    {
        Include,
        IncludeToMany,
        Neighbor,
        NeighborToMany,
    }

    /// <summary>The gates of the protocol, one per link tree or object they split</summary>
    public class GateSettingList : List<GateSetting>
    {
    }

    /// <summary>
    /// The gates that split the objects of one node (a link tree or an object): each gate takes
    /// the population named by its parent ("ALL" for every object) and keeps a part of it.
    /// </summary>
    public class GateSetting
    {
        public NodeType TargetNodeType { get; set; }

        public string TargetNode { get; set; }

        public List<Gate> GateList { get; set; } = new List<Gate>();
    }

    /// <summary>One gate: its name and the population it splits</summary>
    public class Gate
    {
        public string Name { get; set; }

        public string Caption { get; set; }

        /// <summary>Name of the gate whose population this one splits ("ALL": every object)</summary>
        public string ParentName { get; set; }
    }

    /// <summary>What a gate setting splits</summary>
    public enum NodeType
    {
        ObjectDetect,
        ObjectLink,
    }

    /// <summary>The channels and the Z the analysis runs on</summary>
    public class ChannelSetting
    {
        public ZTargetEnum ZTarget { get; set; }

        /// <summary>The channels the analysis reads, by name</summary>
        public List<string> ChannelNameList { get; set; } = new List<string>();
    }

    /// <summary>The Z the analysis runs on: every slice, or the maximum intensity projection</summary>
    public enum ZTargetEnum
    {
        ZStack,
        ZMIP,
    }
}
