/*
 * Keeps in memory the known sample-container definitions, with one list per kind (dishes, 60 mm
 * dishes, prepared slides, cover-glass chambers, well plates and jigs). It fills these lists from
 * XML files or from built-in defaults, and it resolves a protocol's container reference to one of
 * them. Loading goes through the private AddContainer(container, bool). That method picks a list
 * by the jig product-ID prefix first and then by ContainerType, and it replaces an entry with the
 * same ReadPath (or, for system-folder loads, the same XML hash) instead of adding a second one.
 * The public AddContainer and RemoveContainer also write or delete the container's file.
 * GetSampleContainer falls back to hash matches against the lists, so the lists should be filled
 * before protocols are resolved.
 */
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.FrameWorkService;

namespace Welbetor.LS.ICM.Model.Models
{
    public class ContainersInformation
    {
        /// <summary>
        /// A static flag shared by every instance. CheckAndCreate passes it on, and when it is set,
        /// a default file that does not exist yet is renamed through UpdateFilename before it is
        /// first written.
        /// </summary>
        public static bool isLatestNameWithNew = false;
        /// <summary>
        /// A static flag shared by every instance. When it is set and an existing default file is
        /// upgraded, a name change from UpdateFilename deletes the old file and saves the container
        /// under the new name.
        /// </summary>
        public static bool isLatestNameWithUpdate = false;

        private List<Dish> dishes = new List<Dish>();
        private List<Dish60mm> dish60mms = new List<Dish60mm>();
        private List<PreparedSlide> preparedSlides = new List<PreparedSlide>();
        private List<CoverGlassChamber> coverGlassChambers = new List<CoverGlassChamber>();
        private List<Microplate> wellPlates = new List<Microplate>();
        /// <summary>
        /// Jigs are Dish instances kept apart from the dishes. Any container whose ProductID starts
        /// with Dish.JigProductID is stored here, whatever its ContainerType.
        /// </summary>
        private List<Dish> jigs = new List<Dish>();

        #region プロパティ

        /// <summary>
        /// The setters replace a list as a whole. The lookups below read the backing fields, so a
        /// replaced list is the one that gets searched.
        /// </summary>
        public List<Dish> Dishes { get { return this.dishes; } set { this.dishes = value; } }
        public List<Dish60mm> Dish60mms { get { return this.dish60mms; } set { this.dish60mms = value; } }
        public List<PreparedSlide> PreparedSlides { get { return this.preparedSlides; } set { this.preparedSlides = value; } }
        public List<CoverGlassChamber> CoverGlassChambers { get { return this.coverGlassChambers; } set { this.coverGlassChambers = value; } }
        public List<Microplate> WellPlates { get { return this.wellPlates; } set { this.wellPlates = value; } }
        public List<Dish> Jigs { get { return this.jigs; } set { this.jigs = value; } }
        /// <summary>
        /// The containers of a handling unit's collection side. No file of this program defines
        /// one, so the list is empty.
        /// </summary>
        public List<HandlingSampleContainer> HandlingSampleContainers { get; set; } = new List<HandlingSampleContainer>();
        /// <summary>
        /// Sums the six lists only; HandlingSampleContainers is not counted. For example, 2 dishes,
        /// 1 slide and 3 plates give 6.
        /// </summary>
        public int TotalCount { get { return this.CoverGlassChambers.Count()+this.Dishes.Count()+this.Dish60mms.Count()+this.WellPlates.Count()+this.PreparedSlides.Count()+this.Jigs.Count(); } }

        #endregion

        #region メソッド

        /// <summary>
        /// Whether the container can be imaged in the current mode: in SS mode (the handling
        /// machine carries the containers) only microplates, otherwise any container.
        /// </summary>
        public bool CanUseContainer(SampleContainer container, bool isSS)
        {
            // For example, a CoverGlassChamber gives false when isSS is true and true when isSS is
            // false.
            return !isSS || container is Microplate;
        }

        /// <summary>
        /// The containers that can be imaged in the current mode (see CanUseContainer).
        /// </summary>
        public IEnumerable<T> FilterdContainer<T>(IEnumerable<T> containers, bool isSS) where T : SampleContainer
        {
            // Where is lazy, so the filter runs only when the result is enumerated, using the isSS
            // value captured at this call.
            return containers.Where(container => this.CanUseContainer(container, isSS));
        }

        /// <summary>
        /// Unlike LoadContaineres, an exception from SampleContainer.Load propagates to the caller
        /// here. A null result is skipped without a log entry. Containers from the System folder
        /// are also matched by hash when deduplicating.
        /// </summary>
        public void LoadContainer(string path, ETargetFolder targetFolder)
        {
            SampleContainer container = SampleContainer.Load(path);
            if (container != null)
            {
                container.TargetFolder = targetFolder;
                this.AddContainer(container, targetFolder == ETargetFolder.System);
            }
        }

        public void LoadContaineres(string folderPath, ETargetFolder targetFolder)
        {
            // Only *.xml files directly in the folder are read. A missing folder makes
            // Directory.GetFiles throw, and this method does not catch that.
            string[] xmlFilePaths = Directory.GetFiles(folderPath, "*.xml");
            foreach (string filePath in xmlFilePaths)
            {
                SampleContainer container = null;
                // Any exception from Load is swallowed and handled like a null result: the file is
                // logged and skipped, and the remaining files are still loaded.
                try
                {
                    container = SampleContainer.Load(filePath);
                }
                catch { };
                if (container == null)
                {
                    Provider.Current.WriteLog(new TraceLog() { ClassName = this.GetType().ToString(), MethodName = "LoadContaineres()", Information = "Load error is" + filePath + "." });
                    continue;
                }
                container.TargetFolder = targetFolder;
                // isCheckHash is true only for the System folder, so a system container whose XML
                // hash equals a loaded entry replaces that entry even when their paths differ.
                this.AddContainer(container, targetFolder == ETargetFolder.System);
            }
        }

        /// <summary>
        /// Writes the container back to the path it was read from. A failure is logged, not thrown,
        /// and the lists are left unchanged.
        /// </summary>
        public void SaveContainer(SampleContainer container)
        {
            try
            {
                container.Save(container.ReadPath);
            }
            catch (Exception ex)
            {
                Provider.Current.WriteLog(new TraceLog() { ClassName = this.GetType().ToString(), MethodName = "SaveContainer()", Information = "Save error is" + container.ReadPath + "," + ex.Message });
            }
        }

        /// <summary>
        /// Appends to the matching list without checking for duplicates, then sets ReadPath and
        /// TargetFolder and saves to path. The list is changed before the save, so a failed save
        /// leaves the container listed and only writes a log entry. A container of none of these
        /// types is not listed but is still saved.
        /// </summary>
        public void AddContainer(SampleContainer container, string path, ETargetFolder targetFolder)
        {
            // The jig test comes first so that a jig whose ContainerType is Dish lands in Jigs
            // rather than Dishes. ProductID must not be null, or StartsWith throws.
            if (container.ProductID.StartsWith(Dish.JigProductID))
            {
                this.Jigs.Add(container as Dish);
            }
            else if (container.ContainerType == ESampleContainerType.Dish)
            {
                this.Dishes.Add(container as Dish);
            }
            else if (container.ContainerType == ESampleContainerType.Dish60mm)
            {
                this.Dish60mms.Add(container as Dish60mm);
            }
            else if (container.ContainerType == ESampleContainerType.PreparedSlide)
            {
                this.PreparedSlides.Add(container as PreparedSlide);
            }
            else if (container.ContainerType == ESampleContainerType.CoverGlassChamber)
            {
                this.CoverGlassChambers.Add(container as CoverGlassChamber);
            }
            else if (container.ContainerType == ESampleContainerType.Microplate)
            {
                this.WellPlates.Add(container as Microplate);
            }
            try
            {
                container.ReadPath = path;
                container.TargetFolder = targetFolder;
                container.Save(path);
            }
            catch (Exception ex)
            {
                // ReadPath has already been set to path here, so the log names the path the save
                // was attempted to.
                Provider.Current.WriteLog(new TraceLog() { ClassName = this.GetType().ToString(), MethodName = "AddContainer()", Information = "Save error is" + container.ReadPath + "," + ex.Message });
            }
        }

        /// <summary>
        /// Chooses the list the same way AddContainer does, removes the container from it, and then
        /// deletes the file at its ReadPath.
        /// </summary>
        public void RemoveContainer(SampleContainer container)
        {
            if (container.ProductID.StartsWith(Dish.JigProductID))
            {
                this.Jigs.Remove(container as Dish);
            }
            else if (container.ContainerType == ESampleContainerType.Dish)
            {
                this.Dishes.Remove(container as Dish);
            }
            else if (container.ContainerType == ESampleContainerType.Dish60mm)
            {
                this.Dish60mms.Remove(container as Dish60mm);
            }
            else if (container.ContainerType == ESampleContainerType.PreparedSlide)
            {
                this.PreparedSlides.Remove(container as PreparedSlide);
            }
            else if (container.ContainerType == ESampleContainerType.CoverGlassChamber)
            {
                this.CoverGlassChambers.Remove(container as CoverGlassChamber);
            }
            else if (container.ContainerType == ESampleContainerType.Microplate)
            {
                this.WellPlates.Remove(container as Microplate);
            }
            try
            {
                // File.Delete does not throw for a missing file, so only errors such as a denied
                // access or an invalid path reach the catch. These are logged, and the list
                // removal stays.
                File.Delete(container.ReadPath);
            }
            catch (Exception ex)
            {
                Provider.Current.WriteLog(new TraceLog() { ClassName = this.GetType().ToString(), MethodName = "RemoveContainer()", Information = "Remove error is" + container.ReadPath + "," + ex.Message });
            }
        }

        /// <summary>
        /// The collection-side container a protocol names (null: none, or not a handling container).
        /// </summary>
        public HandlingSampleContainer GetCollectionContainer(PathData pathData, string protocolFolder)
        {
            // The as cast turns any non-handling container into null.
            return GetSampleContainer(pathData, protocolFolder) as HandlingSampleContainer;
        }

        public SampleContainer GetSampleContainer(PathData pathData, string protocolFolder)
        {
            //デフォルト
            if (pathData == null) { return null; }


            SampleContainer container = null;
            // Dispatches on the reference's target folder. Any other Target value returns null.
            if (pathData.Target == ETargetFolder.System)
            {
                // pathData.Value is the file name relative to the system setting folder.
                string systemFolderPath = Path.Combine(FolderUtil.GetSystemSettingFolder(true), pathData.Value);
                container = this.GetSampleContainer_SystemAndUser(pathData, systemFolderPath, ETargetFolder.System);

                //システムフォルダにないときは、SameFolderから取得
                if (container == null)
                {
                    // A system reference whose file is gone or whose hash no longer matches is
                    // resolved by a hash search over the loaded lists.
                    container = this.GetSampleContainer_SystemFolderNoExists(pathData);
                }
            }
            else if (pathData.Target == ETargetFolder.User)
            {
                string userFolderPath = Path.Combine(FolderUtil.GetUserSettingFolder(), pathData.Value);
                // The user folder has no fallback: a missing file or a mismatched hash gives null.
                container = this.GetSampleContainer_SystemAndUser(pathData, userFolderPath, ETargetFolder.User);
            }
            else if (pathData.Target == ETargetFolder.Measurement)
            {
                // Measurement references point to a copy stored next to the protocol.
                string sameFolderPath = Path.Combine(protocolFolder, pathData.Value);
                if (File.Exists(sameFolderPath))
                {
                    // When the copy exists, an equivalent loaded container is preferred and the
                    // copy itself is the fallback.
                    container = this.GetSampleContainer_SameFolderExists(pathData, sameFolderPath);
                }
                else
                {
                    // Without the copy, only the hash search remains, and it may return null.
                    container = this.GetSampleContainer_SameFolderNoExists(pathData);
                }
            }
            return container;
        }

        //----
        private SampleContainer GetSampleContainer_SystemAndUser(PathData pathData, string path, ETargetFolder targetFolder)
        {
            // Returns the file on disk only when the reference carries neither a version nor a
            // hash, when its hash equals the current XMLDataHash text, or when the hash appears in
            // LegacyHashList. Otherwise it returns null.
            SampleContainer result = null;
            // @ デフォルト（containerファイル存在チェック
            if (File.Exists(path))
            {
                //確認
                SampleContainer systemSampleContainer = SampleContainer.Load(path);
                // This is a fresh instance read from disk, not the entry held in the lists.
                systemSampleContainer.TargetFolder = targetFolder;
                // @ デフォルト
                if ((pathData.DataVersion == null && pathData.DataHash == null) ||
                    systemSampleContainer.XMLDataHash.ToString() == pathData.DataHash ||
                    (systemSampleContainer.LegacyHashList != null && systemSampleContainer.LegacyHashList.Contains(pathData.DataHash)))
                {

                    // For example, DataHash "123" and XMLDataHash 123 match, because the integer
                    // is compared through ToString. DataVersion null with DataHash "123" still
                    // goes through the hash comparisons.
                    result = systemSampleContainer;

                }

            }

            return result;
        }

        /// <summary>
        /// システムフォルダにないときは、
        /// ハッシュ値が一致する読込済みの容器を取得する。
        /// </summary>
        private SampleContainer GetSampleContainer_SystemFolderNoExists(PathData pathData)
        {
            // A missing system file is therefore resolved only when the reference carries both
            // DataVersion and DataHash.
            return this.GetSampleContainer_SameFolderNoExists(pathData);
        }


        private SampleContainer GetSampleContainer_SameFolderExists(PathData pathData, string path)
        {
            SampleContainer result = null;
            // Compares the protocol copy only with loaded containers of the same type. Dish,
            // PreparedSlide, CoverGlassChamber and Microplate copies are searched; copies of any
            // other type fall straight through to the copy itself.
            SampleContainer protocolContainer = SampleContainer.Load(path);
            List<SampleContainer> systemContainers = new List<SampleContainer>();
            if (protocolContainer.ContainerType == ESampleContainerType.Dish)
            {
                systemContainers.AddRange(this.dishes);
            }
            else if (protocolContainer.ContainerType == ESampleContainerType.PreparedSlide)
            {
                systemContainers.AddRange(this.preparedSlides);
            }
            else if (protocolContainer.ContainerType == ESampleContainerType.CoverGlassChamber)
            {
                systemContainers.AddRange(this.coverGlassChambers);
            }
            else if (protocolContainer.ContainerType == ESampleContainerType.Microplate)
            {
                systemContainers.AddRange(this.wellPlates);
            }
            foreach (var systemContainer in systemContainers)
            {
                // A current match needs both an equal integer hash and an equal hash-information
                // element text, so two containers with the same hash but different content do not
                // match. A legacy match uses the reference's DataHash.
                if ((systemContainer.XMLDataHash == protocolContainer.XMLDataHash &&
                    systemContainer.GetHashInformationElement().ToString() == protocolContainer.GetHashInformationElement().ToString()) ||
                    (systemContainer.LegacyHashList != null && systemContainer.LegacyHashList.Contains(pathData.DataHash)))
                {
                    // The first match in list order wins.
                    result = systemContainer;
                    break;
                }
            }
            if (result == null)
            {
                // The protocol's own copy is returned, and its TargetFolder is not set here.
                result = protocolContainer;
            }
            return result;
        }

        private SampleContainer GetSampleContainer_SameFolderNoExists(PathData pathData)
        {
            // Without both DataVersion and DataHash, no search is done and the result is null.
            SampleContainer result = null;
            // @ 100：DataHash存在確認
            if (pathData.DataVersion != null && pathData.DataHash != null)
            {
                //新規
                List<SampleContainer> systemContainers = new List<SampleContainer>();
                //比較対象を登録
                systemContainers.AddRange(this.dishes);
                systemContainers.AddRange(this.preparedSlides);
                systemContainers.AddRange(this.coverGlassChambers);
                // Searched in the order dishes, slides, chambers, plates, and the first hit wins.
                // 60 mm dishes and jigs are not searched.
                systemContainers.AddRange(this.wellPlates);
                //比較
                foreach (var systemContainer in systemContainers)
                {
                    // The integer hash is compared as text. For example, DataHash "-42" matches
                    // XMLDataHash -42.
                    if (pathData.DataHash == systemContainer.XMLDataHash.ToString() ||
                        (systemContainer.LegacyHashList != null && systemContainer.LegacyHashList.Contains(pathData.DataHash)))
                    {
                        result = systemContainer;
                        break;
                    }
                }
            }
            return result;
        }

        #endregion

        #region Method(パターンデフォルト生成)

        public static ContainersInformation GenDefault()
        {
            // Builds the defaults without writing files. Each ReadPath points into the system
            // configuration container folder.
            return GenDefault(false, FolderUtil.GetSystemConfigurationContainer(true));
        }

        public static ContainersInformation GenDefault(string path)
        {
            // Builds the defaults and also writes or upgrades their files in path.
            return GenDefault(true, path);
        }

        public static ContainersInformation GenDefault(bool doCreateDefaultFile, string checkPath)
        {
            // Each call returns a new instance whose lists hold only these defaults.
            ContainersInformation item = new ContainersInformation();

            List<Dish> dishes = new List<Dish>();
            dishes.Add(Dish.GenDefault_81158());
            // A Dish60mm is put in this Dish list, but AddContainer routes it by its own
            // ContainerType, not by this list.
            dishes.Add(Dish60mm.GenDefault_GeneralDish60mm());

            foreach (Dish dish in dishes)
            {
                // CheckAndCreate sets the ReadPath, adds the container to the lists and, if
                // requested, writes its file.
                item.CheckAndCreate(checkPath, dish, doCreateDefaultFile);
            }

            List<PreparedSlide> slides = new List<PreparedSlide>();
            slides.Add(PreparedSlide.GenDefault_GeneralSlide());
            slides.Add(PreparedSlide.GenDefault_General4WellSlide());

            foreach (PreparedSlide slide in slides)
            {
                item.CheckAndCreate(checkPath, slide, doCreateDefaultFile);
            }

            List<CoverGlassChamber> chambers = new List<CoverGlassChamber>();
            chambers.Add(CoverGlassChamber.GenDefault_5232_008());
            chambers.Add(CoverGlassChamber.GenDefault_Lab_TekI_155409());
            chambers.Add(CoverGlassChamber.GenDefault_Lab_TekI_155411());
            chambers.Add(CoverGlassChamber.GenDefault_SCC_018());

            foreach (CoverGlassChamber chamber in chambers)
            {
                item.CheckAndCreate(checkPath, chamber, doCreateDefaultFile);
            }

            // The plates are numbered in order from 1 ("1", "2", …) before CheckAndCreate, so both
            // the listed copy and any saved file carry that number.
            List<Microplate> plates = Microplate.GenDefaultListR106();
            int plateNum = 1;
            foreach (Microplate plate in plates)
            {
                plate.ID_Number = plateNum.ToString();
                item.CheckAndCreate(checkPath, plate, doCreateDefaultFile);
                plateNum++;
            }

            List<Dish> jigs = new List<Dish>();
            // The jig product ID sends it to Jigs through AddContainer.
            jigs.Add(Dish.GenDefault_JIG());

            foreach (Dish jig in jigs)
            {
                item.CheckAndCreate(checkPath, jig, doCreateDefaultFile);
            }
            return item;
        }

        #endregion

        #region Method(パターンデフォルト生成)

        /// <summary>
        /// A second default set that uses the same flow with a different list of containers, and
        /// with no 60 mm dish.
        /// </summary>
        public static ContainersInformation GenDefaultCV1000()
        {
            return GenDefaultCV1000(false, FolderUtil.GetSystemConfigurationContainer(true));
        }

        public static ContainersInformation GenDefaultCV1000(string path)
        {
            return GenDefaultCV1000(true, path);
        }

        /// <summary>
        /// Unlike the bool overload of GenDefault, this one is private, so callers choose only
        /// between the two wrappers above.
        /// </summary>
        private static ContainersInformation GenDefaultCV1000(bool doCreateDefaultFile, string checkPath)
        {
            ContainersInformation item = new ContainersInformation();

            List<Dish> dishes = new List<Dish>();
            dishes.Add(Dish.GenDefault_P35G_0_14_C());
            dishes.Add(Dish.GenDefault_P35G_0_10_C());
            dishes.Add(Dish.GenDefault_351008());
            dishes.Add(Dish.GenDefault_3911_035());
            dishes.Add(Dish.GenDefault_627860());
            dishes.Add(Dish.GenDefault_81158());
            dishes.Add(Dish.GenDefault_D110300());

            foreach (Dish dish in dishes)
            {
                item.CheckAndCreate(checkPath, dish, doCreateDefaultFile);
            }


            List<PreparedSlide> slides = new List<PreparedSlide>();
            slides.Add(PreparedSlide.GenDefault_GeneralSlide());
            slides.Add(PreparedSlide.GenDefault_General4WellSlide());

            foreach (PreparedSlide slide in slides)
            {
                item.CheckAndCreate(checkPath, slide, doCreateDefaultFile);
            }

            List<CoverGlassChamber> chambers = new List<CoverGlassChamber>();
            chambers.Add(CoverGlassChamber.GenDefault_5232_008_CV1000());
            chambers.Add(CoverGlassChamber.GenDefault_Lab_TekI_155409_CV1000());
            chambers.Add(CoverGlassChamber.GenDefault_Lab_TekI_155411_CV1000());
            chambers.Add(CoverGlassChamber.GenDefault_GeneralSlideChamber_CV1000());

            foreach (CoverGlassChamber chamber in chambers)
            {
                item.CheckAndCreate(checkPath, chamber, doCreateDefaultFile);
            }

            // These plates keep any ID_Number their factory methods give; this loop does not
            // renumber them.
            List<Microplate> plates = new List<Microplate>();
            plates.Add(Microplate.GenDefault_00019299B_200_EB_ULB());
            plates.Add(Microplate.GenDefault_6007430());
            plates.Add(Microplate.GenDefault_EZViewLB_MP24_5826_024());
            plates.Add(Microplate.GenDefault_EZViewLB_MP384_5883_384());
            plates.Add(Microplate.GenDefault_EZViewLB_MP6_5816_006());
            plates.Add(Microplate.GenDefault_SensoPlate_655896());
            plates.Add(Microplate.GenDefault_SensoPlate_662896());
            plates.Add(Microplate.GenDefault_SensoPlate_781896());

            foreach (Microplate plate in plates)
            {
                item.CheckAndCreate(checkPath, plate, doCreateDefaultFile);
            }
           
            List<Dish> jigs = new List<Dish>();
            jigs.Add(Dish.GenDefault_JIG_CV1000());

            foreach (Dish jig in jigs)
            {
                item.CheckAndCreate(checkPath, jig, doCreateDefaultFile);
            }
           
            return item;
        }

        #endregion

        #region メソッド

        /// <summary>
        /// 容器情報を追加する
        /// </summary>
        /// <param name="container">追加したいデータ</param>
        /// <param name="isCheckHash">ハッシュ値のみで存在チェックするか</param>
        private bool AddContainer(SampleContainer container, bool isCheckHash)
        {
            // Returns true only when the container is appended. A replacement returns false, and a
            // container of an unhandled type is neither stored nor reported.
            bool returnVal = false;
            int? tempTargetIndex;

            if (container.ProductID.StartsWith(Dish.JigProductID))
            {

                // ContainsReadPath gives the index of the first entry with the same ReadPath, or
                // the same hash when isCheckHash is set.
                if (this.ContainsReadPath(this.Jigs, container.ReadPath, isCheckHash, container.XMLDataHash, out tempTargetIndex) == true)
                {
                    // Replacing in place keeps the list order. For example, a default added by
                    // CheckAndCreate with ReadPath X is replaced when LoadContaineres later reads
                    // the file at X.
                    this.Jigs[tempTargetIndex.Value] = container as Dish;
                }
                else
                {
                    this.Jigs.Add(container as Dish);
                    returnVal = true;
                }
            }

            else if (container.ContainerType == ESampleContainerType.Dish)
            {

                if (this.ContainsReadPath(this.Dishes, container.ReadPath, isCheckHash, container.XMLDataHash, out tempTargetIndex) == true)
                {
                    this.Dishes[tempTargetIndex.Value] = container as Dish;
                }
                else
                {
                    this.Dishes.Add(container as Dish);
                    returnVal = true;
                }
            }
            else if (container.ContainerType == ESampleContainerType.Dish60mm)
            {
                if (this.ContainsReadPath(this.Dish60mms, container.ReadPath, isCheckHash, container.XMLDataHash, out tempTargetIndex) == true)
                {
                    this.Dish60mms[tempTargetIndex.Value] = container as Dish60mm;
                }
                else
                {
                    this.Dish60mms.Add(container as Dish60mm);
                    returnVal = true;
                }
            }
            else if (container.ContainerType == ESampleContainerType.PreparedSlide)
            {
                if (this.ContainsReadPath(this.PreparedSlides, container.ReadPath, isCheckHash, container.XMLDataHash, out tempTargetIndex) == true)
                {
                    this.PreparedSlides[tempTargetIndex.Value] = container as PreparedSlide;
                }
                else
                {
                    this.PreparedSlides.Add(container as PreparedSlide);
                    returnVal = true;
                }
            }
            else if (container.ContainerType == ESampleContainerType.CoverGlassChamber)
            {
                if (this.ContainsReadPath(this.CoverGlassChambers, container.ReadPath, isCheckHash, container.XMLDataHash, out tempTargetIndex) == true)
                {
                    this.CoverGlassChambers[tempTargetIndex.Value] = container as CoverGlassChamber;
                }
                else
                {
                    this.CoverGlassChambers.Add(container as CoverGlassChamber);
                    returnVal = true;
                }
            }
            else if (container.ContainerType == ESampleContainerType.Microplate)
            {
                if (this.ContainsReadPath(this.WellPlates, container.ReadPath, isCheckHash, container.XMLDataHash, out tempTargetIndex) == true)
                {
                    this.WellPlates[tempTargetIndex.Value] = container as Microplate;
                }
                else
                {
                    this.WellPlates.Add(container as Microplate);
                    returnVal = true;
                }
            }

            return returnVal;
        }

        private void CheckAndCreate(string folder, SampleContainer item, bool doCreateDefaultFile)
        {
            // ファイルがない場合は作成
            // UpdateするかはVersion比較で
            string filePath = Path.Combine(folder, item.FileInformation.Name + ".xml");

            // ReadPath must be set before AddContainer, because ContainsReadPath matches on it.
            // With isCheckHash false, two defaults collide only when their paths are equal.
            item.ReadPath = filePath;
            // The container is listed even when files are not written.
            this.AddContainer(item, false);

            if (doCreateDefaultFile == true)
            {
                // The static flags are read at this moment, so setting them after GenDefault has
                // no effect on files already handled.
                SaveSampleContainerFile(folder, item, filePath, isLatestNameWithNew, isLatestNameWithUpdate);
            }
        }

        /// <summary>
        /// A missing file is written, possibly under an updated name. An existing file is read and
        /// overwritten only when it is a Dish whose UpdateJIGDish returns true, or when its version
        /// is lower.
        /// </summary>
        private static void SaveSampleContainerFile(string folder, SampleContainer item, string path, bool isLatestNameWithNew, bool isLatestNameWithUpdate)
        {
            if (File.Exists(path) == false)
            {
                if (isLatestNameWithNew)
                {
                    // The rename happens before the first save. ReadPath is updated on the same
                    // object that the lists hold, so the listed entry follows the new path.
                    item.UpdateFilename();
                    path = Path.Combine(folder, item.FileInformation.Name + ".xml");
                    item.ReadPath = path;
                }
                item.Save(path);
            }
            else
            {
                try
                {
                    SampleContainer file = SampleContainer.Load(path, false);

                    //Dish（ずっと1所に居る場合を想定）
                    if ((file is Dish && (file as Dish).UpdateJIGDish()) ||
                        decimal.Parse(file.FileInformation.Version) < decimal.Parse(item.FileInformation.Version))
                    {
                        if (isLatestNameWithUpdate)
                        {
                            string name = item.FileInformation.Name;

                            // A rename is considered only for an upgrade.
                            item.UpdateFilename();

                            if (item.FileInformation.Name != name)
                            {
                                // The old file is removed only when the name actually changed, and
                                // the container is then saved under the new path.
                                File.Delete(path);
                                path = Path.Combine(folder, item.FileInformation.Name + ".xml");
                                item.ReadPath = path;
                            }

                        }
                        item.Save(path);
                    }
                }
                catch (Exception ex)
                {
                    // Any error while loading, parsing, deleting or saving is logged. The file is
                    // left as it was, and the container stays in the lists.
                    Provider.Current.WriteLog(new HandledException() { Information = "CheckAndCreate Error," + path, InnerException = ex });
                }
            }

        }

        /// <summary>
        /// 指定した容器のParameters.xmlのパスを持つ容器リストを取得する
        /// </summary>
        /// <typeparam name="T">SampleContainerのサブクラス</typeparam>
        /// <param name="containeres">検索する容器リスト</param>
        /// <param name="path">パス</param>
        /// <param name="targetIndex">対象のリストインデックス</param>
        /// <returns>一致するか</returns>
        private bool ContainsReadPath<T>(List<T> containeres, string path, bool useCheckHash, int hash, out int? targetIndex) where T : SampleContainer
        {
            // targetIndex stays null when the method returns false; callers read .Value only after
            // it returns true.
            targetIndex = null;

            for (int i = 0; i < containeres.Count; i++)
            {
                // Paths are compared with string equality, which is case-sensitive, so "C:\a.xml"
                // and "c:\a.xml" differ. The hash is compared only when useCheckHash is true.
                if ((containeres[i].ReadPath == path) || (useCheckHash == true && containeres[i].XMLDataHash == hash))
                {
                    targetIndex = i;
                    return true;
                }
            }

            return false;
        }

        #endregion
    }
}
