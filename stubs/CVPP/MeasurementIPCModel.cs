// Stand-in for the CV post-processor's inter-process interface (namespace
// Welbetor.LS.CVPP.MeasurementIPCModel). The post-processor is a separate program that no file
// holds; this stand-in answers as a post-processor that is not installed, so every request fails
// with that message. Only the members that the program calls are here.
using System;
using System.Collections.Generic;

namespace Welbetor.LS.CVPP.MeasurementIPCModel
{
    /// <summary>
    /// Result of a request: success, a message and the data answered.
    /// </summary>
    public class ResultObj
    {
        public bool Result { get; set; }

        public string Message { get; set; }

        public object Data { get; set; }
    }

    /// <summary>
    /// An analysis protocol the post-processor's analysis software offers.
    /// </summary>
    public class AnalysisProtocolInfo
    {
        public string Name { get; set; }

        public string User { get; set; }

        public DateTime Date { get; set; }
    }

    /// <summary>
    /// A job in the post-processor's queue.
    /// </summary>
    public class JobInformation
    {
        public string SourceFolderPath { get; set; }

        public bool IsActive { get; set; }
    }

    /// <summary>How the measurement data are handed over.</summary>
    public enum FileMode
    {
        Copy,
        Move,
    }

    public enum DarkShadingCorrectionMode
    {
        Invalid,
    }

    public enum GeometricCorrectionMode
    {
        Invalid,
    }

    public enum ChannelRegistrationMode
    {
        Invalid,
    }

    public class CrosstalkCorrectionParameter
    {
        public bool IsEnabled { get; set; }
    }

    public class ImageCorrectionParameter
    {
        public DarkShadingCorrectionMode DarkShading { get; set; }

        public GeometricCorrectionMode GeometricCorrection { get; set; }

        public ChannelRegistrationMode ChannelRegistration { get; set; }

        public CrosstalkCorrectionParameter CrosstalkCorrection { get; set; }
    }

    /// <summary>
    /// A job's parameters as the post-processor validates them.
    /// </summary>
    public class CVPPParameter
    {
        public string SourcePath { get; set; }

        public string DestinationPath { get; set; }

        public FileMode FileOperation { get; set; }

        public ImageCorrectionParameter ImageCorrection { get; set; }

        public List<string> AnalysisProtocolList { get; set; }

        public object DataRegistration { get; set; }
    }

    /// <summary>
    /// Access to the running post-processor. This stand-in finds none installed.
    /// </summary>
    public class CVPPRefObjectAccessor
    {
        private const string Not_Installed = "CV post-processor is not installed";

        public static CVPPRefObjectAccessor Instance { get; } = new CVPPRefObjectAccessor();

        public bool IsInstalled { get { return false; } }

        public bool IsAvailable { get { return false; } }

        public bool IsSuspend { get { return false; } }

        public int SuspendCounter { get { return 0; } }

        public int WorkJobCount { get { return 0; } }

        /// <summary>Starts the post-processor and waits up to timeoutSeconds for it: none starts.</summary>
        public bool RunPostProcessor(int timeoutSeconds)
        {
            return false;
        }

        public ResultObj UpdateRefObject()
        {
            return Fail();
        }

        public bool ExistsAnalysisDevices()
        {
            return false;
        }

        public ResultObj GetAnalysisProtocols()
        {
            return Fail();
        }

        public ResultObj ValidateParameter(CVPPParameter parameter)
        {
            return Fail();
        }

        public ResultObj AddPostProcess(string sourceFolder, string parameterFile)
        {
            return Fail();
        }

        public ResultObj GetJobInformation()
        {
            return Fail();
        }

        public void ShowPostProcessorWindow()
        {
        }

        public void SuspendPostProcess()
        {
        }

        public void ResumePostProcess()
        {
        }

        private static ResultObj Fail()
        {
            return new ResultObj { Result = false, Message = Not_Installed };
        }
    }
}
