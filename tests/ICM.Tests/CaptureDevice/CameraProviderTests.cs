/*
 * Tests the camera layer mostly through the dummy camera. CameraProvider.Instace caches one
 * CameraAccessor per parameter: CreateCamera refuses a parameter it already holds, GetCamera
 * reuses an open camera, and ResetCamera closes the camera and replaces it. A camera's settings
 * file is written when the camera is first built and read back by later builds, so several tests
 * build once, edit the XML and rebuild through ResetCamera. Frames are awaited on the image
 * buffer's auto events and then taken from its queue. Each test closes what it opened in a finally
 * block, because the provider is shared by the whole process.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using ICM.Tests.FrameWorkService;
using Welbetor.LS.ICM.ImageLib.CaptureDevice;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraProviderItems;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Util;
using Xunit;

namespace ICM.Tests.CaptureDevice
{
    /// <summary>
    /// Cameras built as the program builds them: a parameter from CameraParameterFactory, handed to
    /// the process-wide CameraProvider. Each test keeps its camera settings file in its own folder,
    /// so its parameter names a camera of its own.
    /// </summary>
    [Collection("Provider")]
    public class CameraProviderTests : IDisposable
    {
        /// <summary>
        /// Upper bound, in milliseconds, for every wait on a camera event.
        /// </summary>
        private const int WAIT_MS = 10000;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "icm-camera-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The collection's fixture comes in by injection. The constructor only makes this test's
        /// own settings folder, which Dispose removes with all its contents.
        /// </summary>
        public CameraProviderTests(ProviderFixture fixture)
        {
            Directory.CreateDirectory(this.folder);
        }

        public void Dispose()
        {
            Directory.Delete(this.folder, true);
        }

        /// <summary>
        /// Each call returns a new dummy parameter that names DummyCamera.xml in this test's
        /// folder.
        /// </summary>
        private CameraParameter DummyParameter()
        {
            return CameraParameterFactory.CreateDummyCameraParameter(this.folder, "DummyCamera.xml");
        }

        private static Welbetor.LS.ICM.ImageLib.Images.YCVImage WaitImage(CameraAccessor camera)
        {
            // WaitAny returns the index of the signalled handle. The assertion therefore fails
            // both on a timeout and on any other buffer event that is signalled before a new
            // image.
            Assert.Equal((int)ImageBufferStateNotifaction.NewImage, WaitHandle.WaitAny(camera.IProperty.ImageBuffer.SyncEvents.AutoEventArray, WAIT_MS));
            return camera.IProperty.ImageBuffer.GetImage();
        }

        [Fact]
        public void DummyCamera_SnapsAFrameOfTheSpecifiedSizeBinnedAndExposed()
        {
            var param = this.DummyParameter();
            var camera = CameraProvider.Instace.CreateCamera(param);
            try
            {
                Assert.Equal(ECameraStatus.Idle, camera.IFunction.GetStatus());
                camera.IFunction.SetParameter(2000, 100, 2);
                // A frame count of 1 makes a single capture, after which the camera is expected to
                // return to idle by itself.
                camera.IFunction.CaptureStart(1);

                var image = WaitImage(camera);
                // 2000 x 2000 pixels binned by 2; dark level 100 plus 2 ms x binning area 4 on the first stripe
                Assert.Equal(1000, image.Width);
                Assert.Equal(1000, image.Height);
                Assert.Equal(108, image.data[0]);
                Assert.Equal(116, image.data[1]);
                // The idle event is set once the single frame is done, and taking the image above
                // left the queue empty.
                Assert.True(camera.IProperty.CaptureIdleEvent.WaitOne(WAIT_MS));
                Assert.Equal(ECameraStatus.Idle, camera.IFunction.GetStatus());
                Assert.Equal(0, camera.IProperty.ImageBuffer.GetQueueCount());
                // the camera wrote its specification and defaults to its settings file
                Assert.True(File.Exists(param.Camera.CamIniFile));
            }
            finally
            {
                camera.IFunction.Close();
            }
        }

        [Fact]
        public void SettingsFile_NumbersAreReadTheWayTheyAreWrittenInAnyCulture()
        {
            var param = this.DummyParameter();
            // Building and closing once writes the settings file that is edited next.
            CameraProvider.Instace.CreateCamera(param).IFunction.Close();
            var file = XElement.Load(param.Camera.CamIniFile);
            // XElement writes the decimal as 3.25 with a point, whatever the current culture.
            file.Element(ICMSchemaUtil.NS + "CameraBaseSpecification").SetAttributeValue(ICMSchemaUtil.NS + "HorizonalCellSize_um", 3.25m);
            file.Save(param.Camera.CamIniFile);

            var culture = Thread.CurrentThread.CurrentCulture;
            // Under de-DE the comma is the decimal separator, so a culture-dependent parse would
            // not give back 3.25. The rebuilt camera is expected to read the value exactly.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            CameraAccessor camera;
            try
            {
                camera = CameraProvider.Instace.ResetCamera(param);
            }
            finally
            {
                // The culture is restored in finally, before any assertion can fail.
                Thread.CurrentThread.CurrentCulture = culture;
            }
            camera.IFunction.Close();
            Assert.Equal(3.25m, camera.HorizonalCellSize_um);
        }

        [Fact]
        public void SettingsFile_OfAnotherFormatVersionIsRewrittenWithTheModelDefaults()
        {
            var param = this.DummyParameter();
            CameraProvider.Instace.CreateCamera(param).IFunction.Close();
            var file = XElement.Load(param.Camera.CamIniFile);
            // The file gets a different version stamp and a changed pixel count. The rebuild is
            // expected to drop the file's values and write the model defaults again, including
            // 2000 pixels and the model's own version.
            file.Element(ICMSchemaUtil.NS + "FileInformation").SetAttributeValue(ICMSchemaUtil.NS + "Version", "2000-01-01");
            file.Element(ICMSchemaUtil.NS + "CameraBaseSpecification").SetAttributeValue(ICMSchemaUtil.NS + "EffectiveHorizontalPixels_pixel", 64);
            file.Save(param.Camera.CamIniFile);

            var camera = CameraProvider.Instace.ResetCamera(param);
            camera.IFunction.Close();

            Assert.Equal(2000, camera.EffectiveHorizontalPixels_pixel);
            var rewritten = XElement.Load(param.Camera.CamIniFile);
            Assert.Equal("2019-05-01", (string)rewritten.Element(ICMSchemaUtil.NS + "FileInformation").Attribute(ICMSchemaUtil.NS + "Version"));
        }

        [Fact]
        public void DummyCamera_LiveRunsUntilStoppedThenSignalsCloseEnable()
        {
            var camera = CameraProvider.Instace.CreateCamera(this.DummyParameter());
            try
            {
                camera.IFunction.SetParameter(1000, 100, 8);
                // CaptureStart with no frame count runs the camera live until CaptureStop.
                camera.IFunction.CaptureStart();
                WaitImage(camera);
                WaitImage(camera);
                // After two frames the camera is still busy and the idle event is unset, so the
                // live run did not stop after one frame.
                Assert.Equal(ECameraStatus.Busy, camera.IFunction.GetStatus());
                Assert.False(camera.IProperty.CaptureIdleEvent.WaitOne(0));

                camera.IFunction.CaptureStop();

                // These checks wait zero milliseconds, so CaptureStop must leave the camera idle
                // and both events set by the time it returns.
                Assert.Equal(ECameraStatus.Idle, camera.IFunction.GetStatus());
                Assert.True(camera.IProperty.CaptureIdleEvent.WaitOne(0));
                Assert.True(camera.IProperty.ImageBuffer.SyncEvents.CloseEnableEvent.WaitOne(0));
            }
            finally
            {
                camera.IFunction.Close();
            }
        }

        [Fact]
        public void SetParameter_RejectsABinningTheSpecificationLacks()
        {
            var camera = CameraProvider.Instace.CreateCamera(this.DummyParameter());
            try
            {
                // CanSetParameter reports without throwing, while SetParameter throws for the same
                // binning 3, which the dummy specification lacks. Binning 8 is accepted.
                Assert.False(camera.IFunction.CanSetParameter(1000, 100, 3));
                Assert.Throws<ArgumentOutOfRangeException>(() => camera.IFunction.SetParameter(1000, 100, 3));
                Assert.True(camera.IFunction.CanSetParameter(1000, 100, 8));
            }
            finally
            {
                camera.IFunction.Close();
            }
        }

        [Fact]
        public void CreateCamera_UnknownCameraNameTakesTheFactoryErrorPathAndCachesNothing()
        {
            var param = this.DummyParameter();
            // The name is changed to one the factory is expected to reject, on an otherwise valid
            // dummy parameter.
            param.Camera.Name = CameraName.CV8000;

            Assert.Throws<ArgumentOutOfRangeException>(() => CameraProvider.Instace.CreateCamera(param));
            // nothing was stored, so a second try fails the same way rather than as a duplicate
            Assert.Throws<ArgumentOutOfRangeException>(() => CameraProvider.Instace.CreateCamera(param));
        }

        [Fact]
        public void CreateCamera_RefusesAParameterItAlreadyHolds()
        {
            var param = this.DummyParameter();
            var camera = CameraProvider.Instace.CreateCamera(param);
            try
            {
                // Passing the same parameter object a second time throws an ArgumentException
                // naming param, and the first camera stays open until finally.
                var ex = Assert.Throws<ArgumentException>(() => CameraProvider.Instace.CreateCamera(param));
                Assert.Equal("param", ex.ParamName);
            }
            finally
            {
                camera.IFunction.Close();
            }
        }

        [Fact]
        public void GetCamera_ReusesAnOpenCameraAndRebuildsAClosedOne()
        {
            var param = this.DummyParameter();
            var first = CameraProvider.Instace.GetCamera(param);
            // GetCamera returns the cached accessor while it is open.
            Assert.Same(first, CameraProvider.Instace.GetCamera(param));

            first.IFunction.Close();
            // Once the first camera is closed, GetCamera builds a new accessor and caches it in
            // its place.
            var second = CameraProvider.Instace.GetCamera(param);
            try
            {
                Assert.NotSame(first, second);
                Assert.False(second.IProperty.IsClosed);
                Assert.Same(second, CameraProvider.Instace.GetCamera(param));
            }
            finally
            {
                second.IFunction.Close();
            }
        }

        [Fact]
        public void ResetCamera_ClosesTheOpenCameraItReplaces()
        {
            var param = this.DummyParameter();
            var first = CameraProvider.Instace.GetCamera(param);
            // ResetCamera closes the open first camera before returning a new one.
            var second = CameraProvider.Instace.ResetCamera(param);
            CameraAccessor third = null;
            try
            {
                Assert.NotSame(first, second);
                Assert.True(first.IProperty.IsClosed);

                // a camera that is capturing is open as well
                second.IFunction.SetParameter(1000, 100, 8);
                second.IFunction.CaptureStart();
                WaitImage(second);
                // A reset during a live capture also closes the capturing camera.
                third = CameraProvider.Instace.ResetCamera(param);
                Assert.True(second.IProperty.IsClosed);
                Assert.False(third.IProperty.IsClosed);
            }
            finally
            {
                // The reset has already closed the second camera. Closing it again, along with the
                // possibly null third, leaves no camera open if an assertion fails early.
                second.IFunction.Close();
                third?.IFunction.Close();
            }
        }

        /// <summary>
        /// The cameras the program configures are built as their kind and opened through their
        /// SDK: the default ICM port (camera and grabber Zyla_5_5) as the Zyla through Andor SDK3,
        /// a camera as DCAM discovery names it (grabber DCamSDK4GrabberTB) as the ORCA through
        /// DCAM. Neither SDK is installed here: the Zyla's open ends at the SDK's initialization, the
        /// ORCA's at the DCAM grabber, which finds no camera. The Zyla's settings file is written
        /// first, in its own Camera\&lt;model&gt; folder, which a new machine does not have yet.
        /// </summary>
        [Fact]
        public void ConfiguredCameras_AreBuiltAsTheirKindAndOpenedThroughTheirSdk()
        {
            var zyla = EquipmentProvider.GenDefaultEquipmentConfigurationICM().CameraPortInfos[0].CameraParameter;
            // The settings file path points into a Camera subfolder that does not exist yet under
            // this test's folder, so building the camera has to create it. Dispose removes it.
            zyla.Camera.CamIniFile = Path.Combine(this.folder, "Camera", "Zyla_5_5", "Zyla_5_5.xml");
            // CameraFactory builds the accessor directly, bypassing CameraProvider and its cache.
            var camera = CameraFactory.CreateInstance(zyla);
            // The pixel count comes from the model's specification, before any open.
            Assert.Equal(2560, camera.EffectiveHorizontalPixels_pixel);
            // Open is expected to fail inside the first SDK's library initialization, with a
            // message that starts with that call's name.
            Assert.StartsWith("AndorSDK3 AT_InitialiseLibrary", Assert.Throws<InvalidOperationException>(() => camera.IFunction.Open()).Message);

            // The second camera is configured from a new parameter: its model name, a settings
            // file of its own and the discovery grabber.
            var orca = new CameraParameter();
            orca.Camera.Name = CameraName.ORCA_Flash4V2;
            orca.Camera.CamIniFile = Path.Combine(this.folder, "ORCA_Flash4V2.xml");
            orca.Grabber.Name = GrabberName.DCamSDK4GrabberTB;
            orca.Grabber.Dcam.IsIPC = false;
            camera = CameraFactory.CreateInstance(orca);
            // Again, 2048 pixels come from the model's specification.
            Assert.Equal(2048, camera.EffectiveHorizontalPixels_pixel);
            // Its open fails at the grabber, and the failure is reported through the ParamName of
            // an ArgumentOutOfRangeException.
            Assert.Equal("can't findDCamSDK4GrabberTBdevice", Assert.Throws<ArgumentOutOfRangeException>(() => camera.IFunction.Open()).ParamName);
        }
    }
}
