/*
 * Edits one Attachment record. Each scalar property reads and writes straight through to the held
 * Attachment, so edits change that object at once, while holder entries are kept in a separate
 * observable collection. SetSource copies the source's holder list into that collection before the
 * base stores the model and calls Refresh, which raises a change for each bound property.
 * AddHolder and DeleteHolder work only on the collection; the GetSource getter writes it back into
 * the Attachment as a new list and returns that same object. Default swaps in the factory default
 * whose attachment type name equals the current one.
 */
using System;
using System.Collections.ObjectModel;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.AdministrationTool
{
  /// <summary>
  /// Universal Holder設定画面のViewModel
  /// </summary>
  public class AttachmentViewModel : AdminToolViewModelBaseForEdit<Attachment>
  {
    #region コンストラクタ

    /// <summary>
    /// コンストラクタ
    /// </summary>
    public AttachmentViewModel(Attachment source, int no, CloseWindowHandler onclose, ChangeSelectedItemHandler onselect)
    {
      _onClose  = onclose;
      _onSelect = onselect;
      No        = no;
      SetSource(source);
    }

    #endregion コンストラクタ

    #region プロパティ

    /// <summary>
    /// Sample Container Type
    /// </summary>
    public string SampleContainerType
    {
      get
      {
        // The enum is shown by member name, the same strings SampleHodlerTyles lists, so the view
        // can match one against the other.
        return _source.AttachmentType.ToString();
      }
      set
      {
        // Parsing ignores case, so a lower-case member name still maps to its enum value; a string
        // that names no member makes Enum.Parse throw and leaves the type unchanged.
        _source.AttachmentType = (EAttachmentType)Enum.Parse(typeof(EAttachmentType), value, true);
      }
    }

    /// <summary>
    /// SI Type Num
    /// </summary>
    public string SITypeNum
    {
      get
      {
        return _source.ID;
      }
      set
      {
        _source.ID = value;
      }
    }

    public string[] SampleHodlerTyles
    {
      // Supplies every member name of EAttachmentType, which is the set of strings the
      // SampleContainerType setter accepts.
      get { return Enum.GetNames(Type.GetType(typeof(EAttachmentType).AssemblyQualifiedName)); }
    }

    /// <summary>
    /// Depth（mm）
    /// </summary>
    public decimal Depth_mm
    {
      get { return _source.TechingPlaneOffset; }
      set { _source.TechingPlaneOffset = value; }
    }

    /// <summary>
    /// Sample Holding Surface from Bottom（mm）
    /// </summary>
    public decimal SampleHoldingSurfaceFromBottom_mm
    {
      get { return _source.HolderBottomThickness; }
      set { _source.HolderBottomThickness = value; }
    }

    /// <summary>
    /// Incubation Mode
    /// </summary>
    public EIncubationMode IncubationMode
    {
      get { return _source.IncubationMode; }
      set { _source.IncubationMode = value; }
    }

    /// <summary>
    /// Name
    /// </summary>
    public string Name
    {
      get { return _source.ProductInformation.Name; }
      set { _source.ProductInformation.Name = value; }
    }

    /// <summary>
    /// Description
    /// </summary>
    public string Description
    {
      get { return _source.ProductInformation.Description; }
      set { _source.ProductInformation.Description = value; }
    }

    /// <summary>
    /// WellCountMethod
    /// </summary>
    public EWellCountMethod WellCountMethod
    {
      get { return _source.WellCountMethod; }
      set { _source.WellCountMethod = value; }
    }

    /// <summary>
    /// HolderInfoList
    /// </summary>
    public ObservableCollection<HolderInfo> HolderInfoList { get; set; }

    /// <summary>
    /// SelectedHolderInfo
    /// </summary>
    public HolderInfo SelectedHolderInfo { get; set; }

    /// <summary>
    /// UsableContainerTypeList
    /// </summary>
    public System.Collections.Generic.List<HolderItemType> UsableContainerTypeList
    {
      get { return _source.UsableContainerTypeList; }
      set { _source.UsableContainerTypeList = value; }
    }

    /// <summary>
    /// CoverGlassChamberGasket
    /// </summary>
    public CoverGlassChamberGasket[] CoverGlassChamberGasket
    {
      get { return _source.CoverGlassChamberGasket; }
      set { _source.CoverGlassChamberGasket = value; }
    }

    public int No { get; set; }

    /// <summary>
    /// このオブジェクトを返す
    /// </summary>
    public override Attachment GetSource
    {
      get
      {
        // No copy is made: the list written below replaces HolderInfoList on the held Attachment
        // itself, so reading this property also commits holder additions and removals made in the
        // view.
        var attachment = _source;

        var holderInfoList = new System.Collections.Generic.List<HolderInfo>();
        foreach (var holderInfo in HolderInfoList)
        {
          holderInfoList.Add(holderInfo);
        }
        attachment.HolderInfoList = holderInfoList;

        return attachment;
      }
    }

    /// <summary>
    /// 画面を再表示する
    /// </summary>
    public override void Refresh()
    {
      base.Refresh();

      this.RaisePropertyChanged("No");
      this.RaisePropertyChanged("SampleContainerType");
      this.RaisePropertyChanged("SampleHodlerTyles");
      this.RaisePropertyChanged("BasalThickness_mm");
      this.RaisePropertyChanged("SampleHoldingSurfaceDifferenceFromJig_mm");
      this.RaisePropertyChanged("HolderInfoList");
      this.RaisePropertyChanged("SelectedHolderInfo");
      this.RaisePropertyChanged("Name");
      this.RaisePropertyChanged("Description");
      this.RaisePropertyChanged("Depth_mm");
      this.RaisePropertyChanged("SampleHoldingSurfaceFromBottom_mm");
      this.RaisePropertyChanged("IncubationMode");
      this.RaisePropertyChanged("WellCountMethod");
      this.RaisePropertyChanged("UsableContainerTypeList");
      this.RaisePropertyChanged("CoverGlassChamberGasket");
    }

    /// <summary>
    /// デフォルトのAttachmentを取得
    /// </summary>
    /// <returns></returns>
    public static Attachment GetDefaultAttachment()
    {
      return Attachment.GenDefault_1Dish();
    }

    /// <summary>
    /// オブジェクトからプロパティを再設定する
    /// </summary>
    /// <param name="source"></param>
    public override void SetSource(Attachment source)
    {
      // A fresh collection is built from the source's list, so adding or removing holders in the
      // view leaves the Attachment's own list untouched until GetSource is read.
      var holderInfos = new ObservableCollection<HolderInfo>();
      foreach (var holderInfo in source.HolderInfoList)
      {
        holderInfos.Add(holderInfo);
      }

      this.HolderInfoList = holderInfos;

      // HolderInfoList must be replaced before this call, because the base stores the model and
      // runs Refresh, which announces HolderInfoList.
      base.SetSource(source);
    }
    #endregion プロパティ

    #region コマンド用メソッド

    /// <summary>
    /// ホルダー情報を追加する
    /// </summary>
    public void AddHolder()
    {
      var holderInfoList = this.HolderInfoList;
      // A new holder starts as a circle, with its center, guide wall margins and lens access
      // window size all zero.
      holderInfoList.Add(new HolderInfo
      {
        Center = new Coord
        {
          X = 0m,
          Y = 0m,
        },
        GuideWall = new GuideWallAll
        {
          Left = 0m,
          Top = 0m,
          Right = 0m,
          Bottom = 0m,
        },
        LensAccessWindowSize = new Coord
        {
          X = 0m,
          Y = 0m,
        },
        Shape = ShapeEnum.Circle,
      });
    }

    /// <summary>
    /// ホルダー情報を1件削除する
    /// </summary>
    public void DeleteHolder()
    {
      // With one or no entries the request is ignored, so the last holder cannot be removed.
      if (this.HolderInfoList.Count <= 1)
      {
        return;
      }
      // Only the entry currently selected in the view is removed; if nothing in the list matches
      // it, Remove leaves the list as is.
      this.HolderInfoList.Remove(this.SelectedHolderInfo);
    }

    /// <summary>
    /// デフォルトの値を表示する
    /// </summary>
    public override void Default()
    {
      base.Default();

      // The defaults are matched by attachment type name. The first match is loaded through
      // SetSource, which replaces the held model and its holder collection; if none matches, the
      // screen keeps its current values.
      foreach (var attachment in Welbetor.LS.ICM.Model.Models.AttachmentsInformation.GenDefault().AttachmentList)
      {
        if (this.SampleContainerType == attachment.AttachmentType.ToString())
        {
          this.SetSource(attachment);
          break;
        }
      }
    }

    #endregion コマンド用メソッド
  }
}
