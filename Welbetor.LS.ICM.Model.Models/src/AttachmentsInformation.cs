/*
 * Keeps the in-memory lists of base attachments, additional attachments and collection
 * attachments, each backed by an XML file whose location is kept in ReadPath. The lists are filled
 * in two ways. GenDefault builds the built-in defaults and can write or upgrade their files in a
 * folder. The Load methods read Base_*.xml and Add_*.xml files, and an entry with the same
 * ReadPath is replaced. The public Add and Remove methods change the list first and then write or
 * delete the file; failures are logged, not thrown. Protocols name an attachment through PathData,
 * which the GetAttachment methods resolve against the system setting folder or the protocol's
 * folder by ID or by content hash, legacy hashes included.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Util;
using schema = Welbetor.LS.ICM.Models.ModelData.Schema;
using FW = Welbetor.LS.ICM.FrameWorkService;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// A list holds an attachment once its file has been read or written; later Load calls replace
    /// entries by ReadPath, not by ID.
    /// </summary>
    public class AttachmentsInformation
    {
        /// <summary>
        /// Backs AttachmentList; the setter swaps the whole list, so references held earlier still
        /// point at the old one.
        /// </summary>
        List<schema.Attachment> attachmentList = new List<schema.Attachment>();
        List<schema.AdditionalAttachment> additionalAttachmentList = new List<schema.AdditionalAttachment>();
        /// <summary>
        /// Chooses what the one-argument GetAttachmentFromID can see: Based hides the two folder-ID
        /// attachment types, and any other value shows only those two types.
        /// </summary>
        private schema.EMachineType filterMode;
        public schema.EMachineType FilterMode
        {
            get
            {
                return filterMode;
            }

            set
            {
                filterMode = value;
            }
        }

        public List<schema.Attachment> AttachmentList
        {
            get
            {
                return attachmentList;
            }

            set
            {
                attachmentList = value;
            }
        }

        /// <summary>
        /// The attachments of a handling unit's collection side. No file of this program loads
        /// them (no handling unit is driven), so the list is empty unless one is handed in.
        /// </summary>
        public List<schema.CollectionAttachment> CollectionAttachmentList { get; set; } = new List<schema.CollectionAttachment>();

        /// <summary>
        /// The collection attachment with the ID the sample rack reports at the place (0 and
        /// unknown IDs: null).
        /// </summary>
        public schema.CollectionAttachment GetCollectionAttachment(decimal id, schema.CollectionAttachmentType type)
        {
            // IDs are stored as strings, so the decimal is turned into text first: 3m matches "3",
            // but 3.0m becomes "3.0" and would not. SingleOrDefault throws if two entries share
            // both type and ID.
            return CollectionAttachmentList.SingleOrDefault(item => item.CollectionAttachmentType == type && item.ID == id.ToString());
        }

        /// <summary>
        /// The collection attachment a protocol names: the file at the path (the system folder or
        /// the protocol's folder) gives the ID and place looked up in the list (null: none).
        /// </summary>
        public schema.CollectionAttachment GetCollectionAttachment(PathData pathData, string protocolFolder)
        {
            if (pathData == null)
            {
                return null;
            }
            // Measurement means the protocol's own folder; every other target falls back to the
            // system setting folder.
            string folder = pathData.Target == ETargetFolder.Measurement ? protocolFolder : FolderUtil.GetSystemSettingFolder(true);
            string path = Path.Combine(folder, pathData.Value);
            if (!File.Exists(path))
            {
                return null;
            }
            var loaded = schema.CollectionAttachment.Load(path);
            // The file gives only the type and ID; the returned object is the list entry, and with
            // duplicates the first one wins.
            return CollectionAttachmentList.FirstOrDefault(item => item.CollectionAttachmentType == loaded.CollectionAttachmentType && item.ID == loaded.ID);
        }

        public List<schema.AdditionalAttachment> AdditionalAttachmentList
        {
            get
            {
                return additionalAttachmentList;
            }

            set
            {
                additionalAttachmentList = value;
            }
        }

        public schema.Attachment GetAttachmentFromID(string id)
        {
            if (FilterMode == schema.EMachineType.Based)
            {
                // SingleOrDefault throws InvalidOperationException if more than one entry of the
                // visible types has this ID.
                return AttachmentList.SingleOrDefault(item => (item.AttachmentType != schema.EAttachmentType.FolderIDInManual && item.AttachmentType != schema.EAttachmentType.FolderIDInProcedure) && item.ID == id);
            }
            else
            {
                return AttachmentList.SingleOrDefault(item => (item.AttachmentType == schema.EAttachmentType.FolderIDInManual || item.AttachmentType == schema.EAttachmentType.FolderIDInProcedure) && item.ID == id);
            }
        }

        public schema.Attachment GetAttachmentFromID(schema.EAttachmentType type, string id)
        {
            return AttachmentList.SingleOrDefault(item => item.AttachmentType == type && item.ID == id);
        }

        public schema.AdditionalAttachment GeAdditionalAttachmentListFromID(string id)
        {
            // Counts matches before the lookup so a duplicate ID is reported in a dialog; the
            // SingleOrDefault below still throws for that same duplicate once the dialog is
            // closed.
            if (AdditionalAttachmentList.Where(shpInfo => shpInfo.ID == id).Count() > 1)
            {
                MessageBox.Show("There are two attachment files at the same ID." + Environment.NewLine + "Please delete folder " + " C:\\ProgramData\\Welbetor\\CQ1 Software\\SystemConfiguration\\Attachment" + Environment.NewLine + "and Click OK Button in Administration Tool.", "Warning");
            }
            var attachment = AdditionalAttachmentList.SingleOrDefault(shpInfo => shpInfo.ID == id);
            // Three outcomes: a found entry, the shared UnknownAddtionalAttachment object for an
            // ID that is not in the list, or null only when the ID itself is null.
            if (attachment != null)
            {
                return attachment;
            }
            else if (id != null)
            {
                return schema.AdditionalAttachment.UnknownAddtionalAttachment;
            }
            return attachment;
        }

        public void LoadAttachment(string path)
        {
            // A null from Load leaves the list unchanged; otherwise the private overload either
            // adds the item or replaces the entry with the same ReadPath.
            schema.Attachment newItem = schema.Attachment.Load(path);
            if (newItem != null)
                AddAttachment(newItem);
        }


        public void LoadAttachments(string folderPath)
        {
            // Only the top folder is searched, and only names starting with Base_;
            // Directory.GetFiles does not promise any order, so with equal ReadPaths the last file
            // read wins.
            string[] files = Directory.GetFiles(folderPath, "Base_*.xml");
            foreach (var item in files)
            {
                schema.Attachment newItem = schema.Attachment.Load(item);
                if (newItem == null)
                {
                    // A file that fails to load is logged and skipped, so one bad file does not
                    // stop the rest of the folder.
                    FW.Provider.Current.WriteLog(new FW.TraceLog() { ClassName = this.GetType().ToString(), MethodName = "LoadAttachments()", Information = "Load error is" + item + "." });
                    continue;
                }
                AddAttachment(newItem);
            }
        }

        public void LoadAdditionalAttachment(string path)
        {
            schema.AdditionalAttachment newItem = schema.AdditionalAttachment.Load(path);
            if (newItem != null)
            {
                AddAdditionalAttachment(newItem);
            }
        }

        public void LoadAdditionalAttachments(string folderPath)
        {
            // Same pattern as LoadAttachments, for files whose names start with Add_.
            string[] files = Directory.GetFiles(folderPath, "Add_*.xml");
            foreach (var item in files)
            {
                schema.AdditionalAttachment newItem = schema.AdditionalAttachment.Load(item);

                if (newItem == null)
                {
                    FW.Provider.Current.WriteLog(new FW.TraceLog() { ClassName = this.GetType().ToString(), MethodName = "LoadAttachments()", Information = "Load error is" + item + "." });
                    continue;
                }
                AddAdditionalAttachment(newItem);
            }
        }

        public void SaveAttachment(schema.Attachment attachment)
        {
            try
            {
                // Writes back to the path the attachment was read from or last given; a failed
                // write is only logged, so the caller cannot tell it failed.
                attachment.Save(attachment.ReadPath);
            }
            catch(Exception ex)
            {
                FW.Provider.Current.WriteLog(new FW.TraceLog() { ClassName = this.GetType().ToString(), MethodName = "SaveAttachment()", Information = "Save error is" + attachment.ReadPath + "," + ex.Message });
            }
        }

        public void AddAttachment(schema.Attachment attachment, string path)
        {
            // Appends with no ReadPath check, unlike the private overload, and before saving: if
            // the save fails, the entry stays in the list without a file.
            AttachmentList.Add(attachment);
            try
            {
                attachment.ReadPath = path;
                attachment.Save(path);
            }
            catch (Exception ex)
            {
                FW.Provider.Current.WriteLog(new FW.TraceLog() { ClassName = this.GetType().ToString(), MethodName = "AddAttachment()", Information = "Save error is" + attachment.ReadPath + "," + ex.Message });
            }
        }

        public void RemoveAttachment(schema.Attachment attachment)
        {
            // The list entry is removed even when deleting the file fails; that failure is only
            // logged.
            AttachmentList.Remove(attachment);
            try
            {
                File.Delete(attachment.ReadPath);
            }
            catch (Exception ex)
            {
                FW.Provider.Current.WriteLog(new FW.TraceLog() { ClassName = this.GetType().ToString(), MethodName = "RemoveAttachment()", Information = "Remove error is" + attachment.ReadPath + "," + ex.Message });
            }
        }

        public void SaveAdditionalAttachment(schema.AdditionalAttachment addAttachment)
        {
            try
            {
                addAttachment.Save(addAttachment.ReadPath);
            }
            catch (Exception ex)
            {
                FW.Provider.Current.WriteLog(new FW.TraceLog() { ClassName = this.GetType().ToString(), MethodName = "SaveAdditionalAttachment()", Information = "Save error is" + addAttachment.ReadPath + "," + ex.Message });
            }
        }

        public void AddAdditionalAttachment(schema.AdditionalAttachment addAttachment, string path)
        {
            // Same order as AddAttachment: listed first, then saved, so a failed save leaves a
            // listed item with no file behind it.
            AdditionalAttachmentList.Add(addAttachment);
            try
            {
                addAttachment.ReadPath = path;
                addAttachment.Save(path);
            }
            catch (Exception ex)
            {
                FW.Provider.Current.WriteLog(new FW.TraceLog() { ClassName = this.GetType().ToString(), MethodName = "AddAdditionalAttachment()", Information = "Save error is" + addAttachment.ReadPath + "," + ex.Message });
            }
        }

        public void RemoveAdditionalAttachment(schema.AdditionalAttachment addAttachment)
        {
            // Removed from memory first; a failed delete leaves the file to be loaded again by the
            // next LoadAdditionalAttachments.
            AdditionalAttachmentList.Remove(addAttachment);
            try
            {
                File.Delete(addAttachment.ReadPath);
            }
            catch (Exception ex)
            {
                FW.Provider.Current.WriteLog(new FW.TraceLog() { ClassName = this.GetType().ToString(), MethodName = "RemoveAdditionalAttachment()", Information = "Remove error is" + addAttachment.ReadPath + "," + ex.Message });
            }
        }

        /// <summary>
        /// Returns null for a null PathData and for any target other than System or Measurement.
        /// </summary>
        public schema.Attachment GetAttachment(PathData pathData, string protocolFolder)
        {
            if (pathData == null)
            {
                return null;
            }

            schema.Attachment attachment = null;
            // Target = 1
            if (pathData.Target == ETargetFolder.System)
            {
                string path = Path.Combine(FolderUtil.GetSystemSettingFolder(true), pathData.Value);

                attachment = GetAttachment_System(pathData, path);
            }
            else if (pathData.Target == ETargetFolder.Measurement)
            {
                string path = Path.Combine(protocolFolder, pathData.Value);

                if (File.Exists(path))
                {
                    // The protocol's copy gives only its ID; the result is the list entry from
                    // GetAttachmentFromID, so FilterMode applies and an ID that is not in the list
                    // gives null.
                    schema.Attachment loadedItem = schema.Attachment.Load(path);

                    attachment = GetAttachmentFromID(loadedItem.ID);
                }
                else
                {
                    // The protocol's file is gone, so a list entry with matching content hash is
                    // looked for instead.
                    attachment = GetAttachment_SameFolderNoExists(pathData);
                }
            }
            return attachment;
        }

        /// <summary>
        /// Returns the object freshly loaded from the system folder, not the list entry. It is
        /// accepted when PathData has neither version nor hash, or when the hash matches its
        /// current or a legacy hash. A missing file gives null.
        /// </summary>
        private schema.Attachment GetAttachment_System(PathData pathData, string path)
        {
            schema.Attachment attachment = null;
            if (File.Exists(path))
            {
                schema.Attachment systemItem = schema.Attachment.Load(path);
                // DataHashがなしであれば、バージョンが未記入であると同一フォルダでDataHashがなしは存在しない。なのでこの処理でこのメソッドに到達することはない。
                if (((pathData.DataVersion == null) && (pathData.DataHash == null)))
                {
                    attachment = systemItem;
                }
                // ハッシュ値が一致というか、同じものかどうか
                else if (systemItem.XMLDataHash.ToString() == pathData.DataHash || systemItem.LegacyHashList != null && systemItem.LegacyHashList.Contains(pathData.DataHash))
                {
                    attachment = systemItem;
                }
                else
                {
                    // この場合どのフォルダにもないので
                    attachment = null;
                }
            }
            return attachment;
        }

        private schema.Attachment GetAttachment_SameFolderNoExists(PathData pathData)
        {
            schema.Attachment attachment = null;
            // user folder、システムフォルダにない場合はバージョンが未記入なら新規作成なのでnullを返却する。
            if (pathData.DataVersion != null && pathData.DataHash != null)
            {
                // Reads the backing field directly and stops at the first entry whose current or
                // legacy hash equals the PathData hash.
                foreach (schema.Attachment item in this.attachmentList)
                {
                    // 同一フォルダに内容が一致している別のプロトコルで使用されているファイル
                    if ((pathData.DataHash == item.XMLDataHash.ToString()) || item.LegacyHashList != null && item.LegacyHashList.Contains(pathData.DataHash))
                    {
                        attachment = item;
                        break;
                    }
                }
            }

            return attachment;
        }


        /// <summary>
        /// Follows the same paths as GetAttachment, but when the protocol's file exists, matching
        /// is by content rather than by ID.
        /// </summary>
        public schema.AdditionalAttachment GetAdditionalAttachment(PathData pathData, string protocolFolder)
        {
            if (pathData == null)
            {
                return null;
            }
            schema.AdditionalAttachment attachment = null;
            // Target = 1
            if (pathData.Target == ETargetFolder.System)
            {
                string path = Path.Combine(FolderUtil.GetSystemSettingFolder(true), pathData.Value);

                attachment = GetAdditionalAttachment_System(pathData, path);
            }
            else if (pathData.Target == ETargetFolder.Measurement)
            {
                string path = Path.Combine(protocolFolder, pathData.Value);

                if (File.Exists(path))
                {
                    attachment = GetAdditionalAttachment_SameFolderExists(pathData, path);
                }
                else
                {
                    attachment = GetAdditionalAttachment_SameFolderNoExists(pathData);
                }
            }
            return attachment;
        }

        private schema.AdditionalAttachment GetAdditionalAttachment_System(PathData pathData, string path)
        {
            schema.AdditionalAttachment attachment = null;
            if (File.Exists(path))
            {
                schema.AdditionalAttachment newItem = schema.AdditionalAttachment.Load(path);
                // DataHashがなしであれば、バージョンが未記入であるか。同一フォルダでDataHashがなしは存在しない。なのでこの処理でこのメソッドに到達することはない。
                if (((pathData.DataVersion == null) && (pathData.DataHash == null)))
                {
                    attachment = newItem;
                }

                // ハッシュ値が一致
                else if (newItem.XMLDataHash.ToString() == pathData.DataHash || newItem.LegacyHashList != null && newItem.LegacyHashList.Contains(pathData.DataHash))
                {
                    attachment = newItem;
                }
                else
                {
                    // この場合どのフォルダにもないので
                    attachment = null;
                }
            }
            return attachment;
        }

        /// <summary>
        /// Looks for a list entry with the same XMLDataHash and the same hash information element
        /// text, or whose legacy hashes contain the PathData hash. If none matches, the loaded file
        /// itself is returned, so an existing, loadable file never gives null.
        /// </summary>
        private schema.AdditionalAttachment GetAdditionalAttachment_SameFolderExists(PathData pathData, string path)
        {
            schema.AdditionalAttachment attachment = null;
            schema.AdditionalAttachment loadedItem = schema.AdditionalAttachment.Load(path);

            // ユーザーフォルダを探していたが、なぜかシステムフォルダだけだった。現在はuser　フォルダとシステムフォルダ
            foreach (schema.AdditionalAttachment item in this.additionalAttachmentList)
            {
                // 系統が一致しているものをとってくる
                if ((item.XMLDataHash == loadedItem.XMLDataHash && item.GetHashInformationElement().ToString() == loadedItem.GetHashInformationElement().ToString()) ||
                    ((item.LegacyHashList != null) && (item.LegacyHashList.Contains(pathData.DataHash) == true)))
                {
                    attachment = item;
                    break;

                }
            }
            if (attachment == null)
            {
                attachment = loadedItem;
            }

            return attachment;
        }

        /// <summary>
        /// Needs both version and hash; without them the entry counts as new and null is returned,
        /// as the Japanese comment below says.
        /// </summary>
        private schema.AdditionalAttachment GetAdditionalAttachment_SameFolderNoExists(PathData pathData)
        {
            schema.AdditionalAttachment attachment = null;
            // user/システムフォルダにない場合はバージョンが未記入なら新規作成なのでnullを返却する。
            if (pathData.DataVersion != null && pathData.DataHash != null)
            {
                foreach (schema.AdditionalAttachment item in this.additionalAttachmentList)
                {
                    // 同一フォルダに内容が一致している別のプロトコルで使用されているファイル
                    if ((pathData.DataHash == item.XMLDataHash.ToString()) || (item.LegacyHashList != null && item.LegacyHashList.Contains(pathData.DataHash)))
                    {
                        attachment = item;
                        break;
                    }
                }
            }

            return attachment;
        }

        /// <summary>
        /// Sets ReadPath under the system configuration attachment folder but writes nothing there.
        /// </summary>
        public static AttachmentsInformation GenDefault()
        {
            return GenDefault(false, FolderUtil.GetSystemConfigurationAttachment());
        }
        /// <summary>
        /// Passes true, so missing default files in the given folder are created and older ones are
        /// upgraded.
        /// </summary>
        public static AttachmentsInformation GenDefault(string path)
        {
            return GenDefault(true, path);
        }

        /// <summary>
        /// Builds two base and seven additional built-in defaults. Each one gets ReadPath
        /// folder/Name.xml and goes into the new instance's lists.
        /// </summary>
        private static AttachmentsInformation GenDefault(bool doCreateDefaultFile, string checkPath)
        {
            AttachmentsInformation returnValue = new AttachmentsInformation();

            var defList = new List<schema.Attachment>();
            defList.Add(schema.Attachment.GenDefault_ICMAttachment());
            defList.Add(schema.Attachment.GenDefault_ICMAttachmentEnviroment());

            foreach (var item in defList)
            {
                returnValue.CheckAndCreate(checkPath, item, doCreateDefaultFile);
            }
            var defList3 = new List<schema.AdditionalAttachment>();
            defList3.Add(schema.AdditionalAttachment.GenDefault_3Dish());
            defList3.Add(schema.AdditionalAttachment.GenDefault_4Slide());
            defList3.Add(schema.AdditionalAttachment.GenDefault_CoverGlassChamber());
            defList3.Add(schema.AdditionalAttachment.GenDefault_Dish60mm());
            defList3.Add(schema.AdditionalAttachment.GenDefault_Left_Dish_Jig());
            defList3.Add(schema.AdditionalAttachment.GenDefault_Center_Slide_Jig());
            defList3.Add(schema.AdditionalAttachment.GenDefault_Right_Slide_Jig());

            foreach (var item in defList3)
            {
                returnValue.CheckAndCreate(checkPath, item, doCreateDefaultFile);
            }
            return returnValue;
        }

        /// <summary>
        /// Returns true when appended and false when it replaced the entry with the same ReadPath.
        /// The match is on exact string equality: with a.xml and b.xml already listed, adding b.xml
        /// replaces index 1 and returns false.
        /// </summary>
        private bool AddAttachment(schema.Attachment attachment)
        {
            bool doAdded = false;
            int? index = null;
            for (int i = 0; i < AttachmentList.Count; i++)
            {
                if (AttachmentList[i].ReadPath == attachment.ReadPath)
                {
                    index = i;
                    break;
                }
            }
            if (index.HasValue)
            {
                AttachmentList[index.Value] = attachment;
            }
            else
            {
                AttachmentList.Add(attachment);
                doAdded = true;
            }
            return doAdded;
        }
        /// <summary>
        /// The built-in item goes into the list in every case, even when a newer file on disk is
        /// kept, so memory holds the default and not the file's contents.
        /// </summary>
        private void CheckAndCreate(string folder, schema.Attachment item, bool doCreateDefaultFile)
        {
            string filePath = System.IO.Path.Combine(folder, item.FileInformation.Name + ".xml");
            item.ReadPath = filePath;

            AddAttachment(item);
            if (doCreateDefaultFile)
            {
                // A missing file is written without a try block, so a failed write here throws to
                // the caller, unlike the upgrade path below.
                if (!System.IO.File.Exists(filePath))
                {
                    item.Save(filePath);
                }
                else
                {
                    try
                    {
                        var readObj = schema.Attachment.Load(filePath);

                        // The file is overwritten only when its version is lower as a decimal: a
                        // file at "1.0" with a built-in at "1.1" is replaced, and an equal or
                        // higher version is kept.
                        if (decimal.Parse(readObj.FileInformation.Version) < decimal.Parse(item.FileInformation.Version))
                        {
                            item.Save(filePath);
                        }
                    }
                    catch (Exception e)
                    {
                        // A load failure or a Version that will not parse as a decimal is logged,
                        // and the existing file is left unchanged.
                        FW.Provider.Current.WriteLog(new FW.HandledException() { Information = "CheckAndCreate Error," + filePath, InnerException = e });
                    }
                }
            }
        }

        private bool AddAdditionalAttachment(schema.AdditionalAttachment addAttachment)
        {
            bool doAdded = false;
            int? index = null;
            for (int i = 0; i < AdditionalAttachmentList.Count; i++)
            {
                if (AdditionalAttachmentList[i].ReadPath == addAttachment.ReadPath)
                {
                    index = i;
                    break;
                }
            }
            if (index.HasValue)
            {
                AdditionalAttachmentList[index.Value] = addAttachment;
            }
            else
            {
                AdditionalAttachmentList.Add(addAttachment);
                doAdded = true;
            }
            return doAdded;
        }

        private void CheckAndCreate(string folder, schema.AdditionalAttachment item, bool doCreateDefaultFile)
        {
            string filePath = System.IO.Path.Combine(folder, item.FileInformation.Name + ".xml");
            item.ReadPath = filePath;

            // Added before any file work, as in the base-attachment overload, so the list is
            // filled even when doCreateDefaultFile is false.
            AddAdditionalAttachment(item);
            if (doCreateDefaultFile)
            {
                if (!System.IO.File.Exists(filePath))
                {
                    item.Save(filePath);
                }
                else
                {
                    try
                    {
                        var readObj = schema.AdditionalAttachment.Load(filePath, false);

                        // Same upgrade rule as for base attachments: the disk copy is replaced
                        // only when its decimal version is lower than the built-in one.
                        if (decimal.Parse(readObj.FileInformation.Version) < decimal.Parse(item.FileInformation.Version))
                        {
                            item.Save(filePath);
                        }
                    }
                    catch (Exception e)
                    {
                        FW.Provider.Current.WriteLog(new FW.HandledException() { Information = "CheckAndCreate Error," + filePath, InnerException = e });
                    }
                }
            }
        }
    }
}
