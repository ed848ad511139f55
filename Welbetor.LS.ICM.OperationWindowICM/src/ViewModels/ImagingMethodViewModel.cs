/*
 * Wraps one ImagingMethod analysis step for editing. SetSource builds the step's inputs, typed
 * parameter view models and Output working item from the method's info and stored parameter list,
 * and CommitToSource writes edited inputs, range parameters and the output name back. Owners
 * supply two delegates: one lists working data of the same detection (GetLocalWorkingImages), the
 * other lists it across detections (GetGlovalWorkingImages). UpdateUsableWorkingImages and
 * UpdateGlovalWorkingImages filter those lists by required input type and by ordering to build
 * InputChoices and Input2Choices. Index, IsFirstItem and OwnedObjectDetectSetting drive that
 * ordering, and Output mirrors Index and the owning setting. Input errors are kept per property
 * and reported through IDataErrorInfo together with the parameters' own errors.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows.Media.Imaging;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Model.Models.Analysis;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using System.ComponentModel;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class ImagingMethodViewModel : ViewModelBase, ICloneable, IDataErrorInfo
    {
        /// <summary>
        /// Supplies working data of the same detection; it is called on each
        /// UpdateUsableWorkingImages, so it must be assigned before that call.
        /// </summary>
        Func<IEnumerable<WorkingDataViewModel>> getLocalWorkingImages;
        /// <summary>
        /// Supplies working data across detections; assigning it through GetGlovalWorkingImages
        /// rebuilds the global lists at once.
        /// </summary>
        Func<IEnumerable<WorkingDataViewModel>> getGlovalWorkingImages;


        WorkingDataViewModel input;
        WorkingDataViewModel input2;

        int index;
        bool isFirstItem;
        bool isLastItem;

        ObjectDetectSettingViewModel ownedObjectDetectSetting;

        /// <summary>
        /// The default resolver ignores the name and yields NotSpecified, so a step built without a
        /// delegate starts with unresolved inputs.
        /// </summary>
        Func<ImagingMethodViewModel, string, WorkingDataViewModel> getWork =
            (vm, s) => WorkingDataViewModel.NotSpecified;

        /// <summary>
        /// Backs the first input's local choices; UpdateUsableWorkingImages refills this same
        /// instance with Clear and Add, so bound views receive collection change notices.
        /// </summary>
        ObservableCollection<WorkingDataViewModel> usableWorkingImages = new ObservableCollection<WorkingDataViewModel>();
        public ObservableCollection<WorkingDataViewModel> UsableWorkingImages
        {
            get
            {
                return this.usableWorkingImages;
            }
            set
            {
                this.usableWorkingImages = value;
            }
        }

        ObservableCollection<WorkingDataViewModel> usableWorkingImages2 = new ObservableCollection<WorkingDataViewModel>();
        public ObservableCollection<WorkingDataViewModel> UsableWorkingImages2
        {
            get
            {
                return this.usableWorkingImages2;
            }
            set
            {
                this.usableWorkingImages2 = value;
            }
        }


        /// <summary>
        /// Rebuilds both local choice lists. NotSpecified comes first when it is allowed: either
        /// IsFirstItem is set and the type from GetPreviousGroupsOutputType equals the required
        /// type, or the required type equals this step's own output type. Then come local items
        /// with a lower Index whose type flags share at least one bit with the required type.
        /// Example: at Index 3, with matching items 0 to 5, only items 0, 1 and 2 are offered.
        /// </summary>
        public void UpdateUsableWorkingImages()
        {
            var allList = this.GetLocalWorkingImages();

            // Reads the grouping rule for this step's method type, so Source must already be set.
            var previousOut = this.GroupingRule.GetPreviousGroupsOutputType(AnalysisMethodType);

            var ovdimage1 = (this.IsFirstItem && (previousOut == this.RequiredInputType)) || this.RequiredInputType == this.Output.AnalysisObjectType
                ? new[] { WorkingDataViewModel.NotSpecified } : new WorkingDataViewModel[] {};

            var usableInput1 = allList.Where(wi => wi.Index < this.Index && (wi.AnalysisObjectType & (this.RequiredInputType)) > 0);

            var usableInput = ovdimage1.Concat(usableInput1);
            this.UsableWorkingImages.Clear();
            foreach (var i in usableInput)
            {
                this.UsableWorkingImages.Add(i);
            }
            // The change notices come after the refill so that InputChoices is recomputed from the
            // new list.
            this.RaisePropertyChanged("UsableWorkingImages");
            this.RaisePropertyChanged("InputChoices");
            // The choice lost its selection with the clear: the held input is shown again.
            this.RaisePropertyChanged("Input");



            // The second list applies RequiredInputType2 in the same way; it is rebuilt even when
            // HasInput2 is false.
            var ovdimage2 = (this.IsFirstItem && (previousOut == this.RequiredInputType2)) || this.RequiredInputType2 == this.Output.AnalysisObjectType
                ? new[] { WorkingDataViewModel.NotSpecified } : new WorkingDataViewModel[] { };

            var usableInput2_ = allList.Where(wi => wi.Index < this.Index && (wi.AnalysisObjectType & (this.RequiredInputType2)) > 0);
            var usableInput2 = ovdimage2.Concat(usableInput2_);
            this.UsableWorkingImages2.Clear();
            foreach (var i in usableInput2)
            {
                this.UsableWorkingImages2.Add(i);
            }
            this.RaisePropertyChanged("UsableWorkingImages2");
            this.RaisePropertyChanged("Input2Choices");
            this.RaisePropertyChanged("Input2");
        }

        /// <summary>
        /// The editor's input choices: this detection's usable outputs, then the channel sources and
        /// the earlier detections' outputs (each chosen one is written back by its name).
        /// </summary>
        public List<WorkingDataViewModel> InputChoices => this.UsableWorkingImages.Concat(this.GlovalWorkingImages).ToList();
        public List<WorkingDataViewModel> Input2Choices => this.UsableWorkingImages2.Concat(this.GlovalWorkingImages2).ToList();

        ObservableCollection<WorkingDataViewModel> glovalWorkingImages = new ObservableCollection<WorkingDataViewModel>();
        ObservableCollection<WorkingDataViewModel> glovalWorkingImages2 = new ObservableCollection<WorkingDataViewModel>();


        public Func<IEnumerable<WorkingDataViewModel>> GetLocalWorkingImages
        {
            get
            {
                return this.getLocalWorkingImages;
            }
            set
            {
                this.getLocalWorkingImages = value;
            }
        }

        /// <summary>
        /// The rebuild triggered here reads Output.OwnedObjectDetectSetting for Result and Work
        /// items, so the owning setting must be assigned first.
        /// </summary>
        public Func<IEnumerable<WorkingDataViewModel>> GetGlovalWorkingImages
        {
            get
            {
                return this.getGlovalWorkingImages;
            }
            set
            {
                this.getGlovalWorkingImages = value;
                UpdateGlovalWorkingImages();
            }
        }
        public ObservableCollection<WorkingDataViewModel> GlovalWorkingImages
        {
            get
            {
                return this.glovalWorkingImages;
            }
            set
            {
                this.glovalWorkingImages = value;
            }
        }
        public ObservableCollection<WorkingDataViewModel> GlovalWorkingImages2
        {
            get
            {
                return this.glovalWorkingImages2;
            }
            set
            {
                this.glovalWorkingImages2 = value;
            }
        }

        /// <summary>
        /// Applies the same NotSpecified rule as UpdateUsableWorkingImages. When NotSpecified is no
        /// longer allowed but is still selected, the input becomes LostReference, so the Input
        /// setter records an error. Input2 is checked only when HasInput2 is set.
        /// </summary>
        public void ValidateInput()
        {
            var previousOut = this.GroupingRule.GetPreviousGroupsOutputType(AnalysisMethodType);

            var ovdimage1 = (this.IsFirstItem && (previousOut == this.RequiredInputType)) || this.RequiredInputType == this.Output.AnalysisObjectType
                ? new[] { WorkingDataViewModel.NotSpecified } : new WorkingDataViewModel[] { };

            if (ovdimage1.Count() == 0 && this.Input == WorkingDataViewModel.NotSpecified)
            {
                this.Input = WorkingDataViewModel.LostReference;
            }

            if (HasInput2)
            {
                var ovdimage2 = (this.IsFirstItem && (previousOut == this.RequiredInputType2)) || this.RequiredInputType2 == this.Output.AnalysisObjectType
                    ? new[] { WorkingDataViewModel.NotSpecified } : new WorkingDataViewModel[] { };
                if (ovdimage2.Count() == 0 && this.Input2 == WorkingDataViewModel.NotSpecified)
                {
                    this.Input2 = WorkingDataViewModel.LostReference;
                }
            }
        }

        /// <summary>
        /// Rebuilds both global choice lists. It keeps items whose type flags overlap the required
        /// type and that pass the per-work-type check below.
        /// </summary>
        public void UpdateGlovalWorkingImages()
        {
            var allList = this.GetGlovalWorkingImages();

            // Channel sources, LostReference and NotSpecified always pass. Result and Work items
            // pass only when their owning detection's Index is lower than this step's. Example: a
            // step in detection 2 sees the outputs of detections 0 and 1 but not those of 2 or
            // later. The indexer throws for a work type not listed here.
            var chks = new Dictionary<EWorkType, Func<WorkingDataViewModel, bool>>()
            {
                {EWorkType.ChannelSource, wi=>true },
                {EWorkType.LostReference, wi=>true },
                {EWorkType.NotSpecified, wi=>true },
                {EWorkType.Result, wi=>wi.OwnedObjectDetectSetting.Index < this.Output.OwnedObjectDetectSetting.Index},
                {EWorkType.Work, wi=>wi.OwnedObjectDetectSetting.Index < this.Output.OwnedObjectDetectSetting.Index},
            };

            var imagelist = allList
                .Where(wi => (wi.AnalysisObjectType & (this.RequiredInputType)) > 0 
                && chks[wi.WorkType](wi));

            this.GlovalWorkingImages.Clear();
            foreach (var i in imagelist)
            {
                this.GlovalWorkingImages.Add(i);
            }
            this.RaisePropertyChanged("GlovalWorkingImages");
            this.RaisePropertyChanged("InputChoices");
            this.RaisePropertyChanged("Input");

            var imagelist2 = allList
                .Where(wi => (wi.AnalysisObjectType & (this.RequiredInputType2)) > 0
                && chks[wi.WorkType](wi));
            this.GlovalWorkingImages2.Clear();
            foreach (var i in imagelist2)
            {
                this.GlovalWorkingImages2.Add(i);
            }
            this.RaisePropertyChanged("GlovalWorkingImages2");
            this.RaisePropertyChanged("Input2Choices");
            this.RaisePropertyChanged("Input2");
        }

        /// <summary>
        /// Set in SetSource from the first and last AnalysisObject parameters; the filters use them
        /// as flag masks.
        /// </summary>
        public EAnalysisObjectType RequiredInputType { get; private set; }
        public EAnalysisObjectType RequiredInputType2 { get; private set; }

        /// <summary>
        /// Raw input names read from the stored parameters, kept so that ResolvePendingInputStr can
        /// look them up again.
        /// </summary>
        public string Input1PendingStr { get; private set; }
        public string Input2PendingStr { get; private set; }

        public ImagingMethodViewModel()
        {
        }

        public ImagingMethod Source { get; private set; }
        public int InstanceSerialNo { get; set; }
        /// <summary>
        /// Shared by all instances; each constructor and each Clone takes the next number.
        /// </summary>
        static int totalInstanceNewCount = 0;
        /// <summary>
        /// The owning setting and resolver are assigned before SetSource because SetSource calls
        /// GetWork with this instance. Output also receives the owning setting through the
        /// OwnedObjectDetectSetting setter.
        /// </summary>
        public ImagingMethodViewModel(ImagingMethod source, ObjectDetectSettingViewModel owned, Func<ImagingMethodViewModel, string, WorkingDataViewModel> getWorkDelegate)
        {

            this.InstanceSerialNo = ++totalInstanceNewCount;
            this.OwnedObjectDetectSetting = owned;
            this.GetWork = getWorkDelegate;
            this.SetSource(source);
            
        }
        /// <summary>
        /// Leaves OwnedObjectDetectSetting unset and GetWork at its default, so both inputs come
        /// out NotSpecified.
        /// </summary>
        public ImagingMethodViewModel(ImagingMethod source)
        {
            this.InstanceSerialNo = ++totalInstanceNewCount;
            this.SetSource(source);
        }

        /// <summary>
        /// Order matters here: Source is set first because MethodName reads it. Info comes next
        /// because the join below, Description and Figure all read it.
        /// </summary>
        public void SetSource(ImagingMethod source)
        {

            this.Source = source;

            this.Info = ImagingMethodInfoProvider.GetImagingMethodInfo(this.MethodName);
            this.Output.OwnedMethodCaption = this.MethodName;
            this.Output.AnalysisObjectType = this.Info.OutputInfo.ObjectType;



            // Left join of the method's declared parameters with the stored values. A declared
            // parameter with no stored value gets a null value data, and a stored value with no
            // declared parameter is dropped. The query is deferred, so each later query over it
            // calls the factory again and produces new view models.
            var vmsp = from paramInfo in this.Info.ParamValueAndInfos
                       join valueData in source.ParameterList on paramInfo.ParametaName equals valueData.Name into leftJoined
                       from subValueData in leftJoined.DefaultIfEmpty()
                       select ValueDataViewModelFactory.Create(paramInfo.ValueData.ValueType, subValueData, (object)paramInfo.ValueInfo);

            var vmspChnle = from vm in vmsp
                            where vm is AnalysisObjectValueInfoViewModel
                            select vm;
            // Requires at least one AnalysisObject parameter; First throws otherwise.
            var vmspOnly1 = vmspChnle.First() as AnalysisObjectValueInfoViewModel;
            this.Input1PendingStr = vmspOnly1.Value;
            this.Input = GetWork(this, vmspOnly1.Value);
            this.RequiredInputType = vmspOnly1.ObjectType;

            // With more than one input parameter, Input2 is taken from the last one; any input
            // parameters between the first and the last are not bound.
            this.HasInput2 = vmspChnle.Count() > 1;
            if (this.HasInput2)
            {
                var vmspOnly2 = vmspChnle.Last() as AnalysisObjectValueInfoViewModel;
                this.Input2PendingStr = vmspOnly2.Value;
                this.Input2 = GetWork(this, vmspOnly2.Value);

                this.RequiredInputType2 = vmspOnly2.ObjectType;
            }



            // Every parameter other than an input parameter becomes an editable parameter, in
            // declared order.
            var parameters = from vm in vmsp
                             where !(vm is AnalysisObjectValueInfoViewModel)
                             select vm;
            this.Parameters.Clear();

            foreach (var p in parameters)
            {
                this.Parameters.Add(p);
            }
        }



        /// <summary>
        /// Looks up both inputs again by the names kept from SetSource; the current GetWork result
        /// replaces the current selection.
        /// </summary>
        public void ResolvePendingInputStr()
        {
            this.Input = GetWork(this, this.Input1PendingStr);

            // 2chインプットもあったら探せ
            if (HasInput2)
            {
                this.Input2 = GetWork(this, this.Input2PendingStr);
            }
        }

        public Func<ImagingMethodViewModel, string, WorkingDataViewModel> GetWork
        {
            get
            {
                return this.getWork;
            }
            set
            {
                this.getWork = value;
            }
        }

        public string MethodName
        {
            get
            {
                return this.Source.MethodName;
            }
            set
            {
                this.Source.MethodName = value;
                this.RaisePropertyChanged();
            }
        }

        public string InstanceSerialNoStr
        {
            get { return ""; }
        }

        /// <summary>
        /// Setting LostReference records an error message under "Input", and any other value resets
        /// it to null. The Error and IsErrorOccurring notices let bound views refresh.
        /// </summary>
        public WorkingDataViewModel Input
        {
            get
            {
                return this.input;
            }
            set
            {
                this.input = value;
                if (value == WorkingDataViewModel.LostReference)
                {
                    this.errors["Input"] = this.MethodName+" Input " + ErrMsg_LostReference;
                }
                else
                {
                    this.errors["Input"] = null;
                }

                this.RaisePropertyChanged();
                this.RaisePropertyChanged("Error");
                this.RaisePropertyChanged("IsErrorOccurring");
            }
        }
        /// <summary>
        /// Follows the same rule as Input, stored under "Input2".
        /// </summary>
        public WorkingDataViewModel Input2
        {
            get
            {
                return this.input2;
            }
            set
            {
                this.input2 = value;
                if (value == WorkingDataViewModel.LostReference)
                {
                    this.errors["Input2"] = this.MethodName + "Input2 " + ErrMsg_LostReference;
                }
                else
                {
                    this.errors["Input2"] = null;
                }
                this.RaisePropertyChanged("Input2");
                this.RaisePropertyChanged("Error");
                this.RaisePropertyChanged("IsErrorOccurring");
            }
        }

        /// <summary>
        /// Writes the selected inputs' names into Source's first and last AnalysisObject
        /// parameters; a null input writes NotSpecified's name. A missing entry is inserted at
        /// position 0 (and at 1 for Input2), so the input names lead the list.
        /// </summary>
        public void CommitToSource()
        {
            var vmspChnle = from vai in this.Info.ParamValueAndInfos
                            where vai.ValueInfo is AnalysisObjectValueInfo
                            select vai;
            var input1Inf = vmspChnle.First();
            var svdD1 = this.Source.ParameterList.Find(p => p.Name == input1Inf.ParametaName);
            var input1 = this.Input ?? WorkingDataViewModel.NotSpecified;

            if (svdD1 != null)
            {
                (svdD1 as ValueData<string>).Value = input1.Name;
            }
            else
            {
                var newD1 = new ValueData<string>()
                {
                    Name = input1Inf.ParametaName,
                    Value = input1.Name
                };
                this.Source.ParameterList.Insert(0, newD1);
            }

            if (HasInput2)
            {
                var input2Inf = vmspChnle.Last();
                var svdD2 = this.Source.ParameterList.Find(p => p.Name == input2Inf.ParametaName);
                var input2 = this.Input2 ?? WorkingDataViewModel.NotSpecified;

                if (svdD2 != null)
                {
                    (svdD2 as ValueData<string>).Value = input2.Name;
                }
                else
                {
                    var newD2 = new ValueData<string>()
                    {
                        Name = input2Inf.ParametaName,
                        Value = input2.Name
                    };
                    this.Source.ParameterList.Insert(1, newD2);
                }                
            }

            // Pairs each stored parameter with the view model of the same name, and the pairs are
            // materialized before the loop. Only decimal, double and int ranges are copied back;
            // any other kind of value stays as stored.
            foreach (var pv in
                (from scc in this.Source.ParameterList
                 from vmscc in this.Parameters
                 where scc.Name == (vmscc as IValueData).Name
                 select new { scc, vmscc }).ToList())
            {
                if (pv.scc is ValueData<MinMax<decimal>>)
                {
                    var json = ((pv.vmscc as RangeValueDataDecimalViewModel).ValueObj) as MinMax<decimal>;
                    (pv.scc as ValueData<MinMax<decimal>>).Value = json;
                }
                if (pv.scc is ValueData<MinMax<double>>)
                {
                    var json = ((pv.vmscc as RangeValueDataDoubleViewModel).ValueObj) as MinMax<double>;
                    (pv.scc as ValueData<MinMax<double>>).Value = json;
                }
                if (pv.scc is ValueData<MinMax<int>>)
                {
                    var json = ((pv.vmscc as RangeValueDataIntViewModel).ValueObj) as MinMax<int>;
                    (pv.scc as ValueData<MinMax<int>>).Value = json;
                }
            }

            this.Source.OutputObjectName = this.Output.Name;
        }


        /// <summary>
        /// True when the method declares more than one input parameter; it gates all Input2
        /// handling.
        /// </summary>
        public bool HasInput2 { get; set; }
        /// <summary>
        /// Also sets Output.Index, which later steps compare against their own Index when they
        /// filter local choices.
        /// </summary>
        public int Index
        {
            get
            {
                return this.index;
            }
            set
            {
                this.index = value;
                this.RaisePropertyChanged();
                this.Output.Index = value;
            }
        }

        /// <summary>
        /// Each step owns one Output working item of work type Work; SetSource fills in its type
        /// and caption.
        /// </summary>
        WorkingDataViewModel output = new WorkingDataViewModel()
        {
            WorkType = EWorkType.Work
        };
        public WorkingDataViewModel Output
        {
            get
            {
                return this.output;
            }
        }

        ObservableCollection<object> parameters = new ObservableCollection<object>();
        public ObservableCollection<object> Parameters
        {
            get
            {
                return parameters;
            }
            set
            {
                this.parameters = value;
            }
        }

        public bool HasParameter { get { return this.Parameters.Count > 0; } }

        public AnalysisMethodType AnalysisMethodType { get { return this.Source.MethodType; } }

        /// <summary>
        /// The rule of the step group this step belongs to (the first group's when none holds its
        /// kind).
        /// </summary>
        public GroupingRule GroupingRule
        {
            get
            {
                return ViewModels.GroupingRule.Default.FirstOrDefault(rule => rule.AnalysisMethodTypes.Contains(this.AnalysisMethodType))
                    ?? ViewModels.GroupingRule.Default.First();
            }
        }
        public string Description { get { return Info.Description; } }

        public ImagingMethodInfo Info { get; private set; }

        /// <summary>
        /// Loads the figure from a relative Uri built on Info.FigurePath; any exception while
        /// creating it yields null.
        /// </summary>
        public BitmapImage Figure
        {
            get
            {
                try
                {
                    return new BitmapImage(new Uri(Info.FigurePath, UriKind.Relative));
                }
                catch
                {
                    return null;
                }
            }
        }



        public bool IsFirstItem
        {
            get
            {
                return this.isFirstItem;
            }
            set
            {
                this.isFirstItem = value;
                this.RaisePropertyChanged();
            }
        }
        public bool IsLastItem
        {
            get
            {
                return this.isLastItem;
            }
            set
            {
                this.isLastItem = value;
                this.RaisePropertyChanged();
            }
        }

        /// <summary>
        /// MemberwiseClone shares the delegates, Info, the owning setting and the input references
        /// with the original. Output, Source and the four lists are copied, the lists shallowly, so
        /// the copy's lists change without touching the original's. Each parameter must implement
        /// ICloneable, or the cast throws.
        /// </summary>
        public object Clone()
        {
            var cln = (ImagingMethodViewModel)this.MemberwiseClone();
            cln.InstanceSerialNo = ++totalInstanceNewCount;
            cln.output = (WorkingDataViewModel)this.output.Clone();
            cln.usableWorkingImages = new ObservableCollection<WorkingDataViewModel>(this.usableWorkingImages);
            cln.usableWorkingImages2 = new ObservableCollection<WorkingDataViewModel>(this.usableWorkingImages2);
            cln.glovalWorkingImages = new ObservableCollection<WorkingDataViewModel>(this.glovalWorkingImages);
            cln.glovalWorkingImages2 = new ObservableCollection<WorkingDataViewModel>(this.glovalWorkingImages2);
            // The copy starts with the same input errors as the original.
            cln.errors = new Dictionary<string, string>(this.errors);
            cln.Source = this.Source.Clone() as ImagingMethod;

            cln.Parameters = new ObservableCollection<object>();
            foreach (var o in this.Parameters)
            {
                var cloned = ((ICloneable)o).Clone();
                cln.Parameters.Add(cloned);
            }

            return cln;

        }

        /// <summary>
        /// Requires Input to be non-null.
        /// </summary>
        public override string ToString()
        {
            return AnalysisMethodType + "." + MethodName + "(" + this.Input.ToString() + ") : " + this.Output.Name + " ; "+base.ToString();
        }

        /// <summary>
        /// Only a Work-type input equal to the given item becomes LostReference; channel sources
        /// and placeholders are left as they are.
        /// </summary>
        internal void RemoveInputReference(WorkingDataViewModel workingDataViewModel)
        {
            if (this.Input != null)
            {
                if (this.Input.WorkType == EWorkType.Work && this.Input == workingDataViewModel)
                {
                    this.Input = WorkingDataViewModel.LostReference;
                }
            }

            if (this.Input2 != null)
            {
                if (this.Input2.WorkType == EWorkType.Work && this.Input2 == workingDataViewModel)
                {
                    this.Input2 = WorkingDataViewModel.LostReference;
                }
            }

        }
        /// <summary>
        /// A Work input from the same detection must come from an earlier step, and one whose Index
        /// is not lower becomes LostReference. Example: a step at Index 2 that uses the output of
        /// step 2 or step 4 loses it. Input must be non-null here.
        /// </summary>
        internal void CheckOrderInputReference()
        {
            if (this.Input.WorkType == EWorkType.Work &&
                this.Input.OwnedObjectDetectSetting == this.OwnedObjectDetectSetting &&
                this.Input.Index >= this.Index)
            {
                this.Input = WorkingDataViewModel.LostReference;
            }

            if (this.HasInput2)
            {
                if (this.Input2.WorkType == EWorkType.Work &&
                    this.Input2.OwnedObjectDetectSetting == this.OwnedObjectDetectSetting &&
                    this.Input2.Index >= this.Index)
                {
                    this.Input2 = WorkingDataViewModel.LostReference;
                }
            }
        }

        public static readonly string ErrMsg_LostReference = "Referencing object was lost. Please assign the valid input.";



        #region IDataErrorInfo メンバー

        /// <summary>
        /// Keyed by property name; a null value means no error, and the entry stays after it is
        /// reset.
        /// </summary>
        Dictionary<string, string> errors = new Dictionary<string, string>();
        /// <summary>
        /// True when any stored input error is non-null, or when any parameter implementing
        /// IDataErrorInfo reports a non-null Error.
        /// </summary>
        public bool IsErrorOccurring
        {
            get
            {
                var e1 = errors.Values.Any(v => v != null);

                var e2 = this.Parameters.Where(prm => prm is IDataErrorInfo)
                    .Select(prm => new { prm, err = (prm as IDataErrorInfo).Error })
                    .Select(a => a.err)
                    .Any(e => e != null);

                return e1 || e2;
            }
        }

        /// <summary>
        /// Joins the non-null input errors with line breaks and no trailing break; two errors give
        /// the first, a newline, then the second. Returns null when there are none. Parameter
        /// errors are not included.
        /// </summary>
        public string Error
        {
            get
            {
                var errs = errors.Values.Where(v => v != null);
                var c = errs.Count();
                if (c > 0)
                {
                    var sb = new StringBuilder();
                    int i = 1;
                    foreach (var e in errs)
                    {
                        if (i < c)
                        {
                            sb.AppendLine(e);
                        }
                        else
                        {
                            sb.Append(e);
                        }
                        i++;
                    }
                    return sb.ToString();
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns null for a property never set, because TryGetValue leaves err at its default.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                string err = null;
                this.errors.TryGetValue(columnName, out err);
                return err;

            }
        }

        #endregion IDataErrorInfo メンバー

        /// <summary>
        /// The setter mirrors the owner into Output, so the global filter can compare detections by
        /// it.
        /// </summary>
        public ObjectDetectSettingViewModel OwnedObjectDetectSetting
        {
            get
            {
                return this.ownedObjectDetectSetting;
            }
            set
            {
                this.ownedObjectDetectSetting = value;
                this.output.OwnedObjectDetectSetting = value;

            }
        }

        /// <summary>
        /// Defaults to a no-op, so callers can invoke it without a null check.
        /// </summary>
        Action<ImagingMethodViewModel> onSelected = vm => { };
        public Action<ImagingMethodViewModel> NotifyOnSelected { get { return this.onSelected; } set { this.onSelected = value; } }
    }
}
