/*
 * Finds and loads the saved region results for one image position, one file per object-detection
 * setting. GetYRegionsPaths asks the RegionPathCreator given to the constructor for a path from
 * the cursor's well, field and time point and each setting's Name. GetYRegions then loads the
 * files that exist in parallel and returns them in a list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Welbetor.LS.ICM.Analysis.ImageAnalyzing;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Models.ModelData.Data;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 解析用のRegion情報の管理を行う
    /// </summary>
    public class RegionDataBase
    {
        public RegionDataBase(RegionPathCreator rPathCreator)
        {
            this.regionPathCreator = rPathCreator;
        }

        private RegionPathCreator regionPathCreator { get; set; }

        /// <summary>
        /// YRegionを取得する
        /// </summary>
        public List<YRegions> GetYRegions(ImageCursor imageCursor, List<ObjectDetectSetting> objectDetectSetting)
        {
            var yRegions = new List<YRegions>();

            // An empty path list, whether from no settings or an incomplete cursor, returns an
            // empty list without starting the parallel loop.
            var paths = GetYRegionsPaths(imageCursor, objectDetectSetting);
            if (paths.Count > 0)
            {
                object lockObj = new object();
                // Files load concurrently, so the returned order need not follow the settings
                // order, and missing files are skipped, so the list can be shorter than the
                // settings. An exception from any load surfaces as an AggregateException.
                System.Threading.Tasks.Parallel.For(0, paths.Count, i =>
                    {
                        string filepath = paths[i];
                        if (File.Exists(filepath))
                        {
                            YRegions iResult = YRegions.Load(filepath);
                            // List<T> is not thread-safe, so adds from the parallel workers are
                            // serialized on this local lock.
                            lock (lockObj)
                            {
                                yRegions.Add(iResult);
                            }
                        }
                    });
            }
            return yRegions;
        }

        /// <summary>
        /// 指定したwell番号に紐づく、解析結果出力パスを取得する
        /// </summary>
        private List<string> GetYRegionsPaths(ImageCursor imageCursor, List<ObjectDetectSetting> objectDetectSetting)
        {
            var result = new List<string>();

            // Without a well, field and time point no path can be built, so any null value gives
            // an empty list.
            if (imageCursor.WellNumber == null ||
                imageCursor.FieldIndex == null ||
                imageCursor.TimePointIndex == null)
            {
                return result;
            }

            foreach (var item in objectDetectSetting)
            {
                // One path per setting, differing only by the setting's Name, in the order of the
                // settings list.
                var filepath = regionPathCreator.CreateFilePath(
                    imageCursor.WellNumber.Value,
                    imageCursor.FieldIndex.Value,
                    imageCursor.TimePointIndex.Value,
                    item.Name);

                result.Add(filepath);
            }

            return result;
        }
    }
}
