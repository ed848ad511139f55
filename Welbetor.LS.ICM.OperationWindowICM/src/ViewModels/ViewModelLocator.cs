/*
 * Provides the objects that XAML bindings reach through the locator. In design mode they come from
 * the SimpleIoc container; at run time they come from MainViewModel.Current and its members. The
 * constructor registers four types with SimpleIoc.Default and makes it the ServiceLocator source.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using CommonServiceLocator;

using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.OperationWindowICM.Commands;
using Welbetor.LS.ICM.OperationWindowICM.Controls;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// This class contains static references to all the view models in the
    /// application and provides an entry point for the bindings.
    /// <para>
    /// See http://www.mvvmlight.net/doc/viewmodellocator.cshtml
    /// </para>
    /// </summary>
    public class ViewModelLocator
    {
        /// <summary>
        /// Initializes a new instance of the ViewModelLocator class.
        /// </summary>
        public ViewModelLocator()
        {
            // ServiceLocator.Current resolves through SimpleIoc.Default, so the design-time
            // branches below depend on this line running first.
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

            SimpleIoc.Default.Register<MainViewModel>();
            SimpleIoc.Default.Register<ImageAnalysisViewModel>();
            SimpleIoc.Default.Register<WellAnalysisSelecterViewModel>();
            SimpleIoc.Default.Register<MainCommands>();
        }

        /// <summary>
        /// Gets the Main property.
        /// </summary>
        public MainViewModel MainViewModel
        {
            get
            {
                // In the designer the container supplies the instance; at run time the existing
                // MainViewModel.Current is returned, so bindings share the running application's
                // object.
                if (ViewModelBase.IsInDesignModeStatic)
                {
                    return ServiceLocator.Current.GetInstance<MainViewModel>();
                }
                else
                {
                    return MainViewModel.Current;
                }
            }
        }

        /// <summary>
        /// Gets the ImageAnalysisViewModel property.
        /// </summary>
        public ImageAnalysisViewModel ImageAnalysisViewModel
        {
            get
            {
                if (ViewModelBase.IsInDesignModeStatic)
                {
                    return ServiceLocator.Current.GetInstance<ImageAnalysisViewModel>();
                }
                else
                {
                    // At run time the returned instance is the one held by MainViewModel.Current,
                    // not a container instance.
                    return MainViewModel.Current.ImageAnalysisViewModel;
                }
            }
        }

        public AdvancedPreviewPaneViewModel AdvancedPreviewPaneViewModel
        {
            get
            {
                if (ViewModelBase.IsInDesignModeStatic)
                {
                    return ServiceLocator.Current.GetInstance<AdvancedPreviewPaneViewModel>();
                }
                else
                {
                    // As with the other properties, the run-time value comes from
                    // MainViewModel.Current.
                    return MainViewModel.Current.AdvancedPreviewPaneViewModel;
                }
            }
        }

        public WellAnalysisSelecterViewModel WellAnalysisSelecterViewModel
        {
            get
            {
                if (ViewModelBase.IsInDesignModeStatic)
                {
                    return ServiceLocator.Current.GetInstance<WellAnalysisSelecterViewModel>();
                }
                else
                {
                    return MainViewModel.Current.WellAnalysisSelecterViewModel;
                }
            }
        }

        public MainCommands MainCommands
        {
            get
            {
                if (ViewModelBase.IsInDesignModeStatic)
                {
                    return ServiceLocator.Current.GetInstance<MainCommands>();
                }
                else
                {
                    // Run-time bindings get the same MainCommands object that ExperimentViewModel
                    // refreshes through MainViewModel.Current.
                    return MainViewModel.Current.MainCommands;
                }
            }
        }

        /// <summary>
        /// タブ切り替え時に、WpfのCleanupを適用すると、モデルが消えてしまうため、
        /// 今後もし、MainWindowのCleanupに追加する場合は、ここにだけ追加する
        /// </summary>
        public static void Cleanup()
        {
            // 今回は使用しないため、Cleanupを経由しない方針とする
        }
    }
}
