using System;
using System.Collections.Generic;
using System.IO;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// Shows a saved XML file (a protocol, a cell sampling record) through its stylesheet: the
    /// stylesheet beside the file, else the one in the program folder.
    /// </summary>
    public class ProtocolInformationMaker
    {
        /// <summary>The XML file shown.</summary>
        public string XMLpath { get; set; }

        /// <summary>The stylesheet's file name, e.g. "MeasurementProtocol.xslt".</summary>
        public string XSLTName { get; set; }

        /// <summary>The extension of the file made, e.g. ".html".</summary>
        public string TempFileExtension { get; set; }

        /// <summary>The stylesheet's parameters (its xsl:param elements) by name.</summary>
        public Dictionary<string, string> Arguments { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Writes the transformed file to a new temporary file and returns its path; null when the
        /// XML file or the stylesheet is missing.
        /// </summary>
        public string CreateInfo()
        {
            if (string.IsNullOrEmpty(this.XMLpath) || !File.Exists(this.XMLpath))
            {
                return null;
            }
            string xsltPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(this.XMLpath)), this.XSLTName);
            if (!File.Exists(xsltPath))
            {
                xsltPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, this.XSLTName);
                if (!File.Exists(xsltPath))
                {
                    return null;
                }
            }
            string text = XSLTransform.Transform(this.XMLpath, xsltPath, this.Arguments);
            string path = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(this.XMLpath) + "_" + Guid.NewGuid().ToString("N") + this.TempFileExtension);
            File.WriteAllText(path, text);
            return path;
        }
    }
}
