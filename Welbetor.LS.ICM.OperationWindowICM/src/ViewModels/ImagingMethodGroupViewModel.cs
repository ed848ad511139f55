using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using System.ComponentModel;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// Group of ImagingMethodViewModel
    /// Using list command to add/remove/move
    /// </summary>
    public class ImagingMethodGroupViewModel : System.Collections.ObjectModel.ObservableCollection<ImagingMethodViewModel>
    {
        private GroupingRule groupingRule;
        private bool isLastItem;
        private ImagingMethodViewModel selectedImagingMethodViewModel;
        private IEnumerable<ImagingMethodViewModel> selectableMethods;
        private ICommand addCommand;
        private ICommand removeCommand;
        private ICommand moveUpCommand;
        private ICommand moveDownCommand;
        private ImagingMethodViewModel selected;

        public ImagingMethodGroupViewModel()
        { }

        /// <summary>
        /// Use this constructor so that groupingRule and Owned are set. SetSource and every command
        /// rely on both.
        /// </summary>
        public ImagingMethodGroupViewModel(GroupingRule groupingRule, ObjectDetectSettingViewModel owned)
        {
            Owned = owned;
            this.groupingRule = groupingRule;
        }

        /// <summary>
        /// Like a constructor, it's necessary to call this for creating ImagingMethodGroupViewModel
        /// It creates some event handler for the group items
        /// </summary>
        /// <param name="source">items of the group</param>
        /// <param name="getLocalWorkingImages">function to get working images.</param>
        /// <param name="selectableMethodsAll">all methods contains only AnalysisMethodType of this group, which are used for replacement</param>
        public void SetSource(IEnumerable<ImagingMethodViewModel> source, Func<IEnumerable<WorkingDataViewModel>> getLocalWorkingImages, IEnumerable<ImagingMethodViewModel> selectableMethodsAll)
        {
            // Each item reports its selection back to this group, which sets the insertion point
            // used by AddCommand.
            foreach (var item in source)
            {
                Add(item);
                item.NotifyOnSelected = MethodSelected;
            }

            GetLocalWorkingImages = getLocalWorkingImages;

            // This is deferred LINQ, so the filter runs again each time the list is enumerated and
            // sees later changes to selectableMethodsAll. For example, the read group keeps only
            // ObjectRead methods.
            SelectableMethods = selectableMethodsAll.Where(met => groupingRule.AnalysisMethodTypes.Contains(met.AnalysisMethodType));

            // The items come in with stale arrow flags, so they are recomputed once the whole
            // source is added.
            UpdateFirstLastInGroupFlag();
        }

        /// <summary>
        /// For debug
        /// 方法ごとに 'X group' と出ます
        /// </summary>
        public override string ToString() => $"{AnalysisMethodTypes} group {base.ToString()}";

        public ObjectDetectSettingViewModel Owned { get; set; }

        /// <summary>
        /// Name to show in left side of group
        /// </summary>
        public string AnalysisMethodTypeName => groupingRule.AnalysisMethodTypes.Last().ToString();

        /// <summary>
        /// All AnalysisMethodType in this group. For a group of read group
        /// </summary>
        public IEnumerable<AnalysisMethodType> AnalysisMethodTypes => groupingRule.AnalysisMethodTypes;

        /// <summary>
        /// If this group is the last group
        /// </summary>
        public bool IsLastItem
        {
            get { return isLastItem; }
            set { isLastItem = value; }
        }

        /// <summary>
        /// If this group contains nothing
        /// </summary>
        public bool IsItemsCount0=> Count==0;

        /// <summary>
        /// Function to get WorkingDataViewModels for using method compatibility
        /// </summary>
        public Func<IEnumerable<WorkingDataViewModel>> GetLocalWorkingImages { get; set; }

        /// <summary>
        /// The ImagingMethodViewModel which bound to corresponding image data list view.
        /// To show the binding data image border.
        /// </summary>
        public ImagingMethodViewModel SelectedImagingMethodViewModel
        {
            get
            {
                return selectedImagingMethodViewModel;
            }
            set
            {
                selectedImagingMethodViewModel = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(SelectedImagingMethodViewModel)));
            }
        }

        /// <summary>
        /// The selectable methods to show in AdvancedObjectDetectSettingView's listview. 
        /// </summary>
        public IEnumerable<ImagingMethodViewModel> SelectableMethods
        {
            get { return selectableMethods; }
            private set
            {
                selectableMethods = value;
            }
        }
        
        /// <summary>
        /// Command to add new method for this group.
        /// Add new method after selected method.
        /// </summary>
        public ICommand AddCommand => addCommand ??
            (addCommand = new RelayCommand<ImagingMethodViewModel>(vm_ =>
            {
                // The new step is a copy of the source of the method passed to the command. It
                // gets the same owner hooks as the existing steps.
                var newMethod = new ImagingMethodViewModel((vm_.Source.Clone() as ImagingMethod)); 
                newMethod.NotifyOnSelected = MethodSelected;
                newMethod.GetLocalWorkingImages = Owned.GetLocalWorkingImages;
                newMethod.OwnedObjectDetectSetting = Owned;
                newMethod.GetWork = Owned.GetWork;
                newMethod.GetGlovalWorkingImages = Owned.GetGlovalWorkingImages;
                // The copy is placed after the last method reported through MethodSelected. If no
                // method was reported or it is not in this group, IndexOf returns -1 and the copy
                // goes to index 0.
                int i = base.IndexOf(selected);
                base.Insert(i + 1, newMethod);

                // These calls run after the list changes, so that indices, usable images and
                // reference checks see the new order.
                UpdateFirstLastInGroupFlag();
                Owned.ReAssignMethodsIndex();
                Owned.RaiseUpdateUsableWorkingImages();

                // Validation runs only after reindexing, because the copy's input references are
                // checked against its new position.
                newMethod.ValidateInput();
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsItemsCount0)));
            }, vm => this.Count < groupingRule.MaxOccurs));
        
        /// <summary>
        /// Command to remove the method
        /// After removal, removes references to its output from other methods
        /// </summary>
        public ICommand RemoveCommand => removeCommand ??
            (removeCommand = new RelayCommand<ImagingMethodViewModel>(vm => {
                // The removed item's Output is still read after removal, so that references to it
                // can be cleared from other steps.
                Remove(vm);
                UpdateFirstLastInGroupFlag();
                Owned.ReAssignMethodsIndex();
                Owned.RaiseRemoveGlovalInputReference(vm.Output);
                Owned.RaiseUpdateUsableWorkingImages();
                Owned.CheckOrderInputReference();

                OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsItemsCount0)));
            }, vm => this.Count > groupingRule.MinOccurs));
        
        /// <summary>
        /// Move the method up one space
        /// </summary>
        public ICommand MoveUpCommand => moveUpCommand ??
            (moveUpCommand = new RelayCommand<ImagingMethodViewModel>(vm =>
            {
                int beforeIndex = base.IndexOf(vm);
                int afterIndex = beforeIndex - 1;
                // Moving a step can leave another step referring to an output that now comes
                // later, so the order check runs again.
                MoveItem(beforeIndex, afterIndex);

                UpdateFirstLastInGroupFlag();
                Owned.ReAssignMethodsIndex();
                Owned.RaiseUpdateUsableWorkingImages();
                Owned.CheckOrderInputReference();
            }, vm => base.IndexOf(vm) - 1 >= 0));

        /// <summary>
        /// Move the method down one space
        /// </summary>
        public ICommand MoveDownCommand => moveDownCommand ??
            (moveDownCommand = new RelayCommand<ImagingMethodViewModel>(vm =>
            {
                int beforeIndex = base.IndexOf(vm);
                int afterIndex = beforeIndex + 1;
                MoveItem(beforeIndex, afterIndex);

                UpdateFirstLastInGroupFlag();
                Owned.ReAssignMethodsIndex();
                Owned.RaiseUpdateUsableWorkingImages();
                Owned.CheckOrderInputReference();
            }, vm => base.IndexOf(vm) + 1 < Count));
        
        /// <summary>
        /// To mark first/last item in item list to show right and left arrows
        /// </summary>
        private void UpdateFirstLastInGroupFlag()
        {
            foreach (var item in this)
            {
                item.IsFirstItem = false;
                item.IsLastItem = false;
            }
            var last = this.LastOrDefault();
            if (last != null)
            {
                last.IsLastItem = true;
            }
            var first = this.FirstOrDefault();
            if (first != null)
            {
                first.IsFirstItem = true;
            }
        }

        /// <summary>
        /// To prep for adding new method right of selected method
        /// </summary>
        /// <param name="selected">new method to add after in DataList</param>
        public void MethodSelected(ImagingMethodViewModel selected)
        {
            this.selected = selected;
        }
    }

    /// <summary>
    /// Min/max occurs and terms for each group
    /// Root rules is defined in Default
    /// </summary>
    public class GroupingRule
    {
        public GroupingRule(int minOccurs, int maxOccurs, EAnalysisObjectType outputType, params AnalysisMethodType[] analysisMethodTypes)
        {
            MinOccurs = minOccurs;
            MaxOccurs = maxOccurs;
            OutputType = outputType;
            AnalysisMethodTypes = analysisMethodTypes;
        }

        /// <summary>
        /// This is used as MaxOccurs to mean no upper limit.
        /// </summary>
        public static readonly int Infinity = int.MaxValue;

        public int MinOccurs { get; set; }

        public int MaxOccurs { get; set; }

        public IEnumerable<AnalysisMethodType> AnalysisMethodTypes { get; set; }

        public EAnalysisObjectType OutputType { get; set; }

        /// <summary>
        /// The order of this list is the pipeline order. GetPreviousGroupsOutputType depends on it.
        /// </summary>
        public static IEnumerable<GroupingRule> Default = new[]
        {
            new GroupingRule(0, Infinity, EAnalysisObjectType.Image, AnalysisMethodType.FilterManipulate, AnalysisMethodType.Correction)
            , new GroupingRule(1, Infinity, EAnalysisObjectType.DetectionObject, AnalysisMethodType.ObjectDetect)
            , new GroupingRule(0, Infinity, EAnalysisObjectType.DetectionObject, AnalysisMethodType.ObjectSynthesis, AnalysisMethodType.ObjectMerge)
            , new GroupingRule(1, Infinity, EAnalysisObjectType.DetectionXY, AnalysisMethodType.ObjectRead)
            , new GroupingRule(0, Infinity, EAnalysisObjectType.DetectionXY, AnalysisMethodType.Binarize, AnalysisMethodType.BinarizeDetectFilter)
        };

        /// <summary>
        /// Returns the output type of the group before the one that holds analysisMethod. For
        /// example, Binarize gives DetectionXY from the ObjectRead group, and ObjectDetect gives
        /// Image. A type found in no group also gives Image.
        /// </summary>
        public EAnalysisObjectType GetPreviousGroupsOutputType(AnalysisMethodType analysisMethod)
        {
            var current = EAnalysisObjectType.Image;
            foreach (var group in Default)
            {
                if (group.AnalysisMethodTypes.Contains(analysisMethod)) { return current; }
                current = group.OutputType;
            }
            return EAnalysisObjectType.Image;
        }
    }
}
