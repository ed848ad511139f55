/*
 * Finds and loads the XML files of one measurement folder, keeping each loaded object beside the
 * full path it came from. OpenMeasurementData reads protocol, imaging result, output image info
 * and equipment configuration in that order; the imaging result must come first because a missing
 * OutputImageInfo.xml is replaced by a new object carrying its ImageFileInfo. Every lookup goes
 * through GetFile with a static list of names.
 */
using System.Collections.Generic;
using System.IO;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.Tasks
{
  public class MeasurementFiles
  {
    /// <summary>
    /// Tried in order by GetFile; the first name matching any file wins.
    /// </summary>
    public static List<string> measurementProtocoNames = new List<string>() { "MeasurementProtocol.xml" };
    public static List<string> imagingResultNames = new List<string>() { "ImagingResult.xml" };
    public static List<string> outputImageInfoNames = new List<string>() { "OutputImageInfo.xml" };
    public static List<string> equipmentConfigurationInfoNames = new List<string>() { "EquipmentConfiguration.xml" };

    public Model.Models.Measurement Measurement { get; set; }
    public DirectoryInfo DirectoryInfo { get; set; }

    //読み込まれたファイルのフルパス
    public string MeasurementProtocolFileName { get; set; } = null;
    public MeasurementProtocol MeasurementProtocol { get; set; } = null;

    //読み込まれたファイルのフルパス
    public string ImagingResultFileName { get; set; } = null;
    public ImagingResult ImagingResult { get; set; } = null;
    
    //読み込まれたファイルのフルパス
    public string OutputImageInfoFileName { get; set; } = null;
    public OutputImageInfo OutputImageInfo { get; set; } = null;


    //読み込まれたファイルのフルパス
    public string equipmentConfigurationFileName { get; set; } = null;
    public EquipmentConfiguration EquipmentConfiguration { get; set; } = null;

    /// <summary>
    /// EquipmentConfiguration is not checked, and since ReadOutputImageInfo builds an object when
    /// its file is absent, that absence alone does not make this false.
    /// </summary>
    public bool ExistsAllFile()
    {
      return MeasurementProtocol != null && ImagingResult != null && OutputImageInfo != null;
    }

    public void OpenMeasurementData(DirectoryInfo info)
    {
      DirectoryInfo = info;

      this.MeasurementProtocol = this.ReadMeasurementProtocol(info);
      this.ImagingResult = this.ReadImagingResult(info);
      this.OutputImageInfo = this.ReadOutputImageInfo(info, this.ImagingResult);
      this.EquipmentConfiguration = this.ReadEquipmentConfiguration(info);
    }

    public MeasurementProtocol ReadMeasurementProtocol(DirectoryInfo info)
    {
      var file = GetFile(info, measurementProtocoNames);
      // Unlike the imaging result and equipment reads, a missing file leaves the stored path at
      // its earlier value.
      if (file == null)
      {
        return null;
      }
      MeasurementProtocolFileName = file.FullName;
      return MeasurementProtocol.Load(file.FullName, null);
    }

    public ImagingResult ReadImagingResult(DirectoryInfo info)
    {
      var file = GetFile(info, imagingResultNames);
      if (file == null)
      {
        ImagingResultFileName = null;
        return null;
      }
      ImagingResultFileName = file.FullName;
      return ImagingResult.Load(file.FullName);
    }

    public OutputImageInfo ReadOutputImageInfo(DirectoryInfo info, ImagingResult imagingResult)
    {
      var file = GetFile(info, outputImageInfoNames);
      // The built object gets the current time and user name while OutputImageInfoFileName keeps
      // its earlier value; a null imagingResult gives a null ImageFileInfo.
      if (file == null || !file.Exists)
      { // ファイルがない場合は生成して返す
        return new OutputImageInfo()
        {
          FileInformation = new FileInformation()
          {
            Version = "1.0",
            Name = "OutputImageInfo",
            CreateTime = System.DateTimeOffset.Now,
            CreateUser = System.Environment.UserName,
          },
          ImageFileInfo = imagingResult?.ImageFileInfo
        };
      }
      OutputImageInfoFileName = file.FullName;
      return OutputImageInfo.Load(file.FullName);
    }

    public EquipmentConfiguration ReadEquipmentConfiguration(DirectoryInfo info)
    {
      var file = GetFile(info, equipmentConfigurationInfoNames);
      if (file == null)
      {
        equipmentConfigurationFileName = null;
        return null;
      }
      equipmentConfigurationFileName = file.FullName;
      return EquipmentConfiguration.Load(file.FullName);
    }

    /// <summary>
    /// GetFiles searches only the top folder, treating each name as a search pattern; with several
    /// matches the first returned is used, and null means none matched.
    /// </summary>
    private FileInfo GetFile(DirectoryInfo info, List<string> contains)
    {
      FileInfo file = null;
      foreach (var currentCoutains in contains)
      {
        var files = info.GetFiles(currentCoutains);
        if (files.Length == 0)
          continue;
        file = files[0];
        break;
      }
      return file;
    }
  }
}
