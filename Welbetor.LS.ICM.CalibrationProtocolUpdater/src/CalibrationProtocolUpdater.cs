/*
 * Copies a folder tree of measurement protocol XML files to an output folder and fits each
 * protocol's channels and environment settings to an equipment configuration. Exec checks the
 * paths, loads the configuration and builds a ChannelUtil from it. LoadProtocols then walks the
 * base folder recursively into a tree of UpdateTarget nodes, one per directory, each holding a
 * clone of every readable protocol. UpdateProtocol changes those clones in place, and
 * SaveProtocols writes them to the same relative paths under the output folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.CalibrationProtocolUpdater
{
    public class CalibrationProtocolUpdater
    {
        // The first protocol that failed to save; Exec reports it once the others are saved.
        private ExceptionDispatchInfo saveError;

        /// <summary>
        /// Returns (true, "Completed", null) on success, (false, message, null) for an
        /// InnerException, and (false, message, exception) for any other exception, so callers can
        /// tell an expected stop from an unexpected error.
        /// </summary>
        public Tuple<bool, string, Exception> Exec(
            string baseFolder,
            string outputFolder,
            string equipmentConfigPath 
            )
        {
            var ret = true;
            var msg = "Completed";
            Exception exc = null;
            // Cleared on each call so that a save error from an earlier run is not reported again.
            this.saveError = null;

            try
            {
                CheckParameter(baseFolder, outputFolder, equipmentConfigPath);

                var config = LoadEquipmentConfig(equipmentConfigPath);

                var util = new ChannelUtil(config);

                var count = 0;
                // count covers only protocols actually added across all subfolders; files that
                // fail to load or have no imaging protocol are not counted.
                var target = LoadProtocols(baseFolder, config, ref count);

                if (count == 0 )
                {
                    throw new InnerException("No protocol file");
                }

                // Must run before saving, because only the updated clones are written.
                UpdateProtocol(target, util);

                SaveProtocols(outputFolder, target);
                // Thrown only after every protocol has been attempted; ExceptionDispatchInfo keeps
                // the original stack trace, and the general catch below turns it into a failed
                // result that carries the exception.
                this.saveError?.Throw();
            }
            catch (InnerException e)
            {
                ret = false;
                msg = e.Message;
            }
            catch (Exception e)
            {
                ret = false;
                msg = e.Message;
                exc = e;
            }

            return new Tuple<bool, string, Exception>(ret, msg, exc);
        }

        /// <summary>
        /// Stops at the first failure: the base folder must exist, the output folder is created
        /// when absent (any creation error becomes a plain message), and the equipment
        /// configuration must be an existing file.
        /// </summary>
        private void CheckParameter(string baseFolder, string outputFolder, string equipmentConfigPath)
        {
            if (Directory.Exists(baseFolder) == false)
            {
                throw new InnerException("Base folder not found");
            }
            if (Directory.Exists(outputFolder) == false)
            {
                try
                {
                    Directory.CreateDirectory(outputFolder);
                }
                catch
                {
                    throw new InnerException("Failed to create output folder");
                }
            }
            if (File.Exists(equipmentConfigPath) == false)
            {
                throw new InnerException("Equipment config not found");
            }
        }

        private EquipmentConfiguration LoadEquipmentConfig(string path)
        {
            return EquipmentConfiguration.Load(path);
        }

        private UpdateTarget LoadProtocols(string loadFolder, EquipmentConfiguration config, ref int count)
        {
            UpdateTarget target = new UpdateTarget();
            // With an empty root folder name, Path.Combine during saving maps the root to the
            // output folder itself.
            target.FolderName = "";

            var dir = new DirectoryInfo(loadFolder);
            LoadProtocolFromFolder(target, dir, config, ref count);
            return target;
        }

        /// <summary>
        /// Reads only the top-level *.xml files of dir, then recurses; every subdirectory gets a
        /// node even when it holds no protocols, so the output mirrors the whole input tree.
        /// </summary>
        private void LoadProtocolFromFolder(UpdateTarget target, DirectoryInfo dir, EquipmentConfiguration config, ref int count)
        {
            if (dir.Exists == false)
            {
                return;
            }

            foreach (var info in dir.GetFiles("*.xml", SearchOption.TopDirectoryOnly))
            {
                // Any failure while loading or linking a file skips just that file.
                try
                {
                    var target_pro = MeasurementProtocol.Load(info.FullName, Welbetor.LS.ICM.Model.Models.ProtocolUpdater.Execution);
                    if (target_pro.ImagingProtocol == null)
                    {
                        continue;
                    }
                    // Each channel is linked to the configuration's light source by index and
                    // emission filter by name before the protocol is cloned.
                    foreach (var ch in target_pro.ImagingProtocol.ChannelList)
                    {
                        ch.LightSource.Target = config.LightSourceList.GetLightSource(ch.LightSource.LightSourceIndex);
                        ch.Emission.Target = config.EmissionFilters.GetFilter(ch.Emission.Name);
                    }

                    // The file name is also the output file name.
                    target.ProtocolDic.Add(info.Name, target_pro);
                    target.UpdateProtocolDic.Add(info.Name, target_pro.Clone() as MeasurementProtocol);
                    count++;
                }
                catch
                {
                }
            }

            foreach (var subDir in dir.GetDirectories("*", SearchOption.TopDirectoryOnly))
            {
                var subTarget = new UpdateTarget();
                subTarget.FolderName = subDir.Name;
                target.SubFolderList.Add(subTarget);

                LoadProtocolFromFolder(subTarget, subDir, config, ref count);
            }
        }

        private void SaveProtocols(string outputFolder, UpdateTarget target)
        {
            var dir = new DirectoryInfo(outputFolder);
            SaveProtocolFromFolder(dir, target);
        }


        private void SaveProtocolFromFolder(DirectoryInfo dir, UpdateTarget target)
        {
            if (dir.Exists == false)
            {
                dir.Create();
            }
            // A protocol that fails to save does not stop the others; Exec then returns its error.
            foreach (var pair in target.UpdateProtocolDic)
            {
                try {
                    //保存ファイルのストラクトバージョンを4.0に変更
                    var path = Path.Combine(dir.FullName, pair.Key);
                    pair.Value.StructVersion = "4.0";
                    ICMSchemaUtil.Save(path, pair.Value.GetElement(), typeof(MeasurementProtocol).Name);
                }
                catch (Exception e)
                {
                    // Keeps only the first failure; later files are still attempted, but their
                    // errors are not reported.
                    this.saveError = this.saveError ?? ExceptionDispatchInfo.Capture(e);
                }
            }
            foreach (var tar in target.SubFolderList)
            {
                var subDir = new DirectoryInfo(Path.Combine(dir.FullName, tar.FolderName));
                SaveProtocolFromFolder(subDir, tar);
            }
        }


        private void UpdateProtocol(UpdateTarget target, ChannelUtil util)
        {
            foreach (var pair in target.UpdateProtocolDic)
            {
                UpdateProtocol(pair.Value, util);
            }
            foreach(var tar in target.SubFolderList)
            {
                UpdateProtocol(tar, util);
            }
        }


        /// <summary>
        /// Unknown light sources are removed first, numbers are then reassigned to close the gaps,
        /// filters are chosen for the remaining channels, and names are set last from each
        /// channel's final state.
        /// </summary>
        private void UpdateProtocol(MeasurementProtocol protocol, ChannelUtil util)
        {
            if (protocol == null)
            {
                return;
            }
            if (protocol.ImagingProtocol != null && protocol.ImagingProtocol.ChannelList != null)
            {
                var chList = protocol.ImagingProtocol.ChannelList;
                util.RemoveCh(chList);
                util.UpdateChNumber(chList);
                util.UpdateEmissionFilter(chList);
                util.UpdateChName(chList);
            }

            UpdateEnvironmnetTarget(protocol);

        }

        /// <summary>
        /// Adds a default CO2 parameter with CO2 control off when an environment setting has none;
        /// protocols without a measurement target or environment setting are left unchanged.
        /// </summary>
        private void UpdateEnvironmnetTarget(MeasurementProtocol protocol)
        {
            if (protocol.MeasurementTarget == null || protocol.MeasurementTarget.EnvironmentSetting == null)
            {
                return;
            }

            if (protocol.MeasurementTarget.EnvironmentSetting.Co2ControlParameter == null)
            {
                var defCo2Param = Co2ControlParameter.GenDefault();
                defCo2Param.DoCo2Control = false;
                protocol.MeasurementTarget.EnvironmentSetting.Co2ControlParameter = defCo2Param;
            }

        }

        /// <summary>
        /// Marks expected failures, which Exec reports by message only, with no exception object.
        /// </summary>
        internal class InnerException : Exception
        {
            public InnerException(string message) : base(message)
            {
            }
        }
    }

    /// <summary>
    /// One node per directory: ProtocolDic holds the protocols as loaded and UpdateProtocolDic
    /// holds the clones that are updated and saved, both keyed by file name.
    /// </summary>
    public class UpdateTarget
    {
        public string FolderName
        {
            get { return folderName; }
            set { folderName = value; }
        }

        public Dictionary<string, MeasurementProtocol> ProtocolDic
        {
            get { return protocolDic; }
            set { protocolDic = value; }
        }

        public Dictionary<string, MeasurementProtocol> UpdateProtocolDic
        {
            get { return updateProtocolDic; }
            set { updateProtocolDic = value; }
        }

        public List<UpdateTarget> SubFolderList
        {
            get { return subFolderList; }
            set { subFolderList = value; }
        }

        private string folderName;

        private Dictionary<string, MeasurementProtocol> protocolDic = new Dictionary<string, MeasurementProtocol>();
        private Dictionary<string, MeasurementProtocol> updateProtocolDic = new Dictionary<string, MeasurementProtocol>();

        private List<UpdateTarget> subFolderList = new List<UpdateTarget>();
    }

}
