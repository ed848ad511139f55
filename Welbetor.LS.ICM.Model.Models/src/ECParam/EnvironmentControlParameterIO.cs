/*
 * Loads, validates and saves environment control parameters kept as XML files. Load and LoadXDoc
 * each read one file and check it against the shared schema set. SearchAll runs Load over every
 * *.xml file in a folder and wraps each success in a result. LoadAllXmlFilesFromDir merges the
 * top-level elements of every file under the first file's root. Save builds the XML from a
 * parameter object and validates it before anything is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Model.Models.ECParam
{
    public class EnvironmentControlParameterIO
    {
        /// <summary>
        /// Returns an empty list when the folder does not exist.
        /// </summary>
        public static List<EnvironmentControlParameterSearchedResult> SearchAll(string dirPath)
        {
            var ret = new List<EnvironmentControlParameterSearchedResult>();

            if (!Directory.Exists(dirPath))
            {
                return ret;
            }

            // An exception while loading one file skips just that file, so the returned list holds
            // only files whose load and FilePath assignment both succeeded.
            foreach (var file in Directory.EnumerateFiles(dirPath, "*.xml").Select(p => p))
            {
                var result = new EnvironmentControlParameterSearchedResult();
                try {
                    result.Message = "Init";
                    result.ResultFileInfo = new FileInfo(file);
                    result.Parameter = EnvironmentControlParameterIO.Load(file);
                    result.Parameter.FilePath = file;
                    result.Message = "OK";
                    ret.Add(result);
                }
                catch (Exception ex) {
                    result.Message = "Error: " + ex.Message;
                }
            }

            return ret;
        }

        // 方針：Xml読み込み失敗時にはnullを戻し、読み込みに失敗したファイルなどの情報を例外としてスローします。
        // それは呼び出し側で処理してもらいます。
        public static EnvironmentControlParameter Load(string filePath)
        {
            // A missing file gives null rather than an exception; parse and schema errors are left
            // to the caller.
            if (!File.Exists(filePath))
            {
                return null;
            }

            XDocument xDoc = XDocument.Load(filePath);
            XMLUtil.Validate(xDoc, EnvironmentControlSchemaBase.XmlSchemaSet);

            // The lookup uses the namespace of the file's own root, and Element only matches when
            // the root's local name is the class name; otherwise null is passed on to
            // CreateInstance.
            var ns = xDoc.Root.Name.Namespace;
            return EnvironmentControlParameter.CreateInstance(xDoc.Element(ns + EnvironmentControlParameter.ClassName), ns);
        }

        public static void Save(EnvironmentControlParameter param, string path)
        {
            // Validation comes before any folder or file is created, so a validation failure that
            // throws leaves nothing new on disk.
            var doc = new XDocument(param.GetXElement(EnvironmentControlSchemaBase.Default_Namespace));
            XMLUtil.Validate(doc, EnvironmentControlSchemaBase.XmlSchemaSet);
            var dir = System.IO.Path.GetDirectoryName(path);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            doc.Root.Save(path);
        }

        /// <summary>
        /// dirPathで指定したディレクトリ内の*.xmlを全てLoadして、一個のXDocにします。
        /// 指定したディレクトリにxmlが無い場合はnullを戻します。
        /// </summary>
        public static XDocument LoadAllXmlFilesFromDir(string dirPath)
        {
            // Unlike SearchAll, the folder is not checked first, so Directory.EnumerateFiles
            // throws DirectoryNotFoundException for a missing one. A folder with no *.xml files
            // leaves xDoc null.
            var files = Directory.EnumerateFiles(dirPath, "*.xml").Select(p => p);
            
            XDocument xDoc = null;
            foreach (var file in files)
            {
                if (xDoc == null)
                {
                    // The first file becomes the base document; later files are appended to it.
                    xDoc = EnvironmentControlParameterIO.LoadXDoc(file);
                    continue;
                }
                // Only the child elements of each later file's root are moved in; that root
                // element and its attributes are dropped. Example: roots A{x} and B{y,z} merge to
                // A{x,y,z}.
                xDoc.Root.Add(LoadXDoc(file).Elements());
            }

            return xDoc;
        }

        /// <summary>
        /// Makes the same checks as Load but returns the validated document instead of building a
        /// parameter object.
        /// </summary>
        public static XDocument LoadXDoc(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            XDocument xDoc = XDocument.Load(filePath);
            XMLUtil.Validate(xDoc, EnvironmentControlSchemaBase.XmlSchemaSet);
            return xDoc;
        }
    }
}
