/*
 * Drives one camera channel through a DCAM handle: it allocates a ring of frame buffers, starts
 * acquisition and runs a background task that reports frames through Callback. CreateGrabberThread
 * reads the trigger mode, prepares the camera with StartCapturing and starts either the
 * software-trigger loop or the internal-trigger loop. Both loops sleep on autoEventArray until
 * GrabStart signals a request or ExitGrabberThread signals exit. The caller's thread and the grab
 * task share capturedFrameCount, the live flags and the buffer index queue. SuspendCapturing frees
 * the buffers, and ResumeCapturing reallocates them, rebuilding the task when the trigger mode has
 * changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Common;

namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Dcam
{
	class DcamChannel
	{
		#region definition

		/// <summary>
		/// Written by GrabStop on the caller's thread and read by the grab loop, so both sides go
		/// through syncObj.
		/// </summary>
		private bool IsLiveCancel { get { lock (this.syncObj) { return this.isliveCancel; } } set { lock (this.syncObj) { this.isliveCancel = value; } } }

		/// <summary>
		/// Set by the grab loops when a request ends; GrabStop spins until it turns true.
		/// </summary>
		private bool IsliveFinished { get { lock (this.syncObj) { return this.isliveFinished; } } set { lock (this.syncObj) { this.isliveFinished = value; } } }

		#endregion

		#region member field

		private readonly object syncObj = new object();
		/// <summary>
		/// Invoked only from the grab loops: 1 when a frame starts, 2 or the FRAMEEND event value
		/// when it ends, and CUSTOM_BUFFER_TIMEOUT or CUSTOM_BUFFER_OVERFLOW on errors.
		/// </summary>
		public CallBackDelegate Callback;
		private int nId;
		private Task grabberTask;
		private CancellationTokenSource grabberTaskCanceller;
		private bool islive;
		private bool isliveCancel;
		private bool isliveFinished;
		private ManualResetEvent abortGrabEvent;
		private ManualResetEvent exitThreadEvent;
		private AutoResetEvent autoNewItemEvent;
		/// <summary>
		/// Order matters: the loops treat WaitAny index 1 (exitThreadEvent) as exit and any other
		/// index as a request; when both are set, WaitAny reports the lower index, so a pending
		/// request is served first.
		/// </summary>
		private WaitHandle[] autoEventArray;
		private int nTimeOut;
		private int nInputNum;
		private IntPtr pHandle;
		private bool bBufferReady;
		private int bufcount;
		/// <summary>
		/// Frames reported through Callback since the last reset; compared with nInputNum for snaps
		/// and with the transfer count for overflow.
		/// </summary>
		private int capturedFrameCount;
		/// <summary>
		/// Ring of buffer indices 0 to bufcount-1; null until ResetBufferQueue first runs.
		/// </summary>
		private Queue<int> readableBufferQueue;
		private DCAM_TRIGMODE acqMode;
		public uint UlEvent;

		#endregion

		#region .ctr

		/// <summary>
		/// Only stores the handle and sizes and creates the events; no camera call is made until
		/// CreateGrabberThread.
		/// </summary>
		public DcamChannel(IntPtr pHandle, int nid, int bufcount)
		{
			this.pHandle = pHandle;
			this.nId = nid;
			this.autoNewItemEvent = new AutoResetEvent(false);
			this.exitThreadEvent = new ManualResetEvent(false);
			this.abortGrabEvent = new ManualResetEvent(false);
			this.autoEventArray = new WaitHandle[2];

			this.autoEventArray[0] = this.autoNewItemEvent;
			this.autoEventArray[1] = this.exitThreadEvent;

			this.bufcount = bufcount;
			this.ResetBuffer();
		}

		#endregion

		#region method

		/// <summary>
		/// Rebuilds the ring in index order, e.g. bufcount 3 gives 0,1,2, so GetLatestFrame starts
		/// again at buffer 0.
		/// </summary>
		public void ResetBufferQueue() { this.readableBufferQueue = new Queue<int>(Enumerable.Range(0, this.bufcount)); }

		private void ResetBuffer() { this.capturedFrameCount = 0; }

		/// <summary>
		/// isInit false keeps the timeout set by SetGrabTimeOut, which ResumeCapturing relies on
		/// when it rebuilds the task.
		/// </summary>
		public void CreateGrabberThread(bool isInit = true)
		{
			if (isInit)
			{
				this.nTimeOut = 1000;
			}

			// Clears signals left from an earlier task so the new loop neither exits nor grabs on
			// its first wait.
			this.exitThreadEvent.Reset();
			this.autoNewItemEvent.Reset();

			bool isinternal = false;
			Action actionDelegate = null;

			DCAM_TRIGMODE mode = DCAM_TRIGMODE.DCAM_TRIGMODE_SOFTWARE;
			// Only the INTERNAL and SOFTWARE trigger modes pick a loop. With any other mode,
			// no capture is started.
			if (!DcamSdk.DcamGetTriggerMode(this.pHandle, ref mode))
			{
				Provider.Current.WriteLog(new TraceLog { Information = "Error: CreateGrabberTherad() get trigger mode", });
				return;
			}

			// With INTERNAL, StartCapturing gets bSequence true and skips AcquisitionStart; the
			// internal loop starts acquisition itself for each request.
			if (mode == DCAM_TRIGMODE.DCAM_TRIGMODE_INTERNAL)
			{
				this.acqMode = mode;
				isinternal = true;
				actionDelegate = this.GrabThreadInternal;
			}

			// With SOFTWARE, acquisition starts inside StartCapturing and each request fires one
			// trigger.
			if (mode == DCAM_TRIGMODE.DCAM_TRIGMODE_SOFTWARE)
			{
				this.acqMode = mode;
				isinternal = false;
				actionDelegate = this.GrabThread;
			}

			if (actionDelegate == null)
			{
				Provider.Current.WriteLog(new TraceLog { Information = "Error: CreateGrabberThread() unsupported trigger mode", });
				return;
			}

			// On any failure up to here no task is started and grabberTask keeps its previous
			// value.
			if (!this.StartCapturing(isinternal, this.bufcount))
			{
				Provider.Current.WriteLog(new TraceLog { Information = "Error: CreateGrabberThread() start capturing", });
				return;
			}

			this.grabberTaskCanceller = new CancellationTokenSource();
			// The token only keeps the task from starting if cancelled first; a running loop ends
			// through exitThreadEvent.
			this.grabberTask = Task.Factory.StartNew(actionDelegate, this.grabberTaskCanceller.Token);
		}

		/// <summary>
		/// Returns without waiting; the loop leaves at its next WaitAny, after any frame in
		/// progress. The canceller is disposed, so CreateGrabberThread must run before this is
		/// called again.
		/// </summary>
		public void ExitGrabberThread()
		{
			this.abortGrabEvent.Set();
			this.exitThreadEvent.Set();

			this.grabberTaskCanceller.Cancel();
			this.grabberTaskCanceller.Dispose();
		}

		/// <summary>
		/// Snap request: only nInputNum 1 signals the loop and returns 1; any other count returns 0
		/// and starts nothing, though it is still stored.
		/// </summary>
		public int GrabStart(int nInputNum)
		{
			this.islive = false;
			this.IsLiveCancel = false;
			this.IsliveFinished = false;

			this.ResetBuffer();
			this.nInputNum = nInputNum;
			if (nInputNum > 0)
			{
				if (nInputNum < 2)
				{
					this.autoNewItemEvent.Set();
					return 1;
				}
			}

			return 0;
		}

		/// <summary>
		/// Live request: the internal loop keeps capturing until GrabStop; the software loop
		/// captures one frame per signal.
		/// </summary>
		public int GrabStart()
		{
			this.islive = true;
			this.IsLiveCancel = false;
			this.IsliveFinished = false;

			this.ResetBuffer();
			this.autoNewItemEvent.Set();
			return 1;
		}

		public int GrabStop()
		{
			// dose not acquisition 
			// already finished acquisition in snap function if islive is false.
			if (this.islive)
			{
				if (this.grabberTask?.IsCompleted ?? true)
				{
					return 1;
				}

				// The grab task itself sets IsliveFinished, so waiting inside that task would
				// never end.
				if (Task.CurrentId == this.grabberTask.Id)
				{
					throw new InvalidOperationException("'GrabStop()' cannot work in same thread.");
				}

				// send stop message
				this.IsLiveCancel = true;

				// wait for stopping acquire
				while (!this.IsliveFinished)
				{
					Thread.Sleep(1);
				}
			}

			return 1;
		}

		public int SetGrabTimeOut(int timeOut_ms)
		{
			this.nTimeOut = timeOut_ms;
			return 1;
		}

		/// <summary>
		/// Hands out buffer indices round-robin: with queue 0,1,2 the call returns frame 0 and
		/// leaves 1,2,0, so every call returns a frame.
		/// </summary>
		public DCAMBUF_FRAME GetLatestFrame()
		{
			lock (((ICollection)this.readableBufferQueue).SyncRoot)
			{
				int nFrameIndex = this.readableBufferQueue.Dequeue();
				var dcamframe = new DCAMBUF_FRAME(nFrameIndex);
				this.readableBufferQueue.Enqueue(nFrameIndex);
				return dcamframe;
			}
		}

		/// <summary>
		/// Readies the camera for new buffers: BUSY is idled and then handled as READY, which frees
		/// the allocated frames. Status values outside the switch return true unchanged.
		/// </summary>
		private bool CheckStatus()
		{
			uint dwStatus = 0;

			if (!DcamSdk.DcamGetStatus(this.pHandle, ref dwStatus))
			{
				Provider.Current.WriteLog(new TraceLog { Information = "Error: dcam_getstatus()", });
				return false;
			}

			switch (dwStatus)
			{
				case (ushort)DCAMCAP_STATUS.BUSY:
					if (!DcamSdk.DcamIdle(this.pHandle))
					{
						Provider.Current.WriteLog(new TraceLog { Information = "Error: dcam_idle()", });
						return false;
					}

					goto case (ushort)DCAMCAP_STATUS.READY;
				case (ushort)DCAMCAP_STATUS.READY:
					// free buffer that is allocated to frame
					if (!this.bBufferReady)
					{
						Provider.Current.WriteLog(new TraceLog { Information = "Error: m_bBufferReady: " + this.bBufferReady, });
						return false;
					}

					if (!DcamSdk.DcamFreeFrame(this.pHandle))
					{
						Provider.Current.WriteLog(new TraceLog { Information = "Error: dcam_freeframe()", });
						return false;
					}

					this.ResetBufferQueue();
					this.bBufferReady = false;

					break;
				case (ushort)DCAMCAP_STATUS.STABLE:
					// Do nothing
					break;
				case (ushort)DCAMCAP_STATUS.UNSTABLE:
					// Do nothing
					break;
			}

			return true;
		}

		/// <summary>
		/// Allocates nInputNum frames of 16-bit data; bBufferReady records this so CheckStatus
		/// knows there are frames to free.
		/// </summary>
		private bool PrepareCapturing(bool bSequence, int nInputNum)
		{
			// set data type
			DCAM_DATATYPE databit = DCAM_DATATYPE.DCAM_DATATYPE_UINT16;
			if (!DcamSdk.DcamSetDataType(this.pHandle, databit))
			{
				Provider.Current.WriteLog(new TraceLog { Information = "Error: dcam_setdatatype()", });
				return false;
			}

			// alloc memory
			if (!DcamSdk.DcamAllocFrame(this.pHandle, nInputNum))
			{
				Provider.Current.WriteLog(new TraceLog { Information = "Error: dcam_allocframe()", });
				return false;
			}

			this.bBufferReady = true;

			return true;
		}

		/// <summary>
		/// Order: free old buffers, allocate new ones, confirm the data type took effect, then
		/// apply acqMode. bSequence true leaves the camera prepared but not capturing.
		/// </summary>
		private bool StartCapturing(bool bSequence, int nInputNum)
		{
			if (!this.CheckStatus())
			{
				return false;
			}

			if (!this.PrepareCapturing(true, nInputNum))
			{
				return false;
			}

			DCAM_DATATYPE databit = DCAM_DATATYPE.DCAM_DATATYPE_UINT16;
			if (!DcamSdk.DcamGetDataType(this.pHandle, ref databit) || DCAM_DATATYPE.DCAM_DATATYPE_UINT16 != databit)
			{
				Provider.Current.WriteLog(new TraceLog { Information = "Error: edatatype must be DCAM_DATATYPE_UINT16", });
				return false;
			}

			if (!DcamSdk.DcamSetTriggerMode(this.pHandle, this.acqMode))
			{
				Provider.Current.WriteLog(new TraceLog { Information = "Error: dcam_settriggermode()", });
				return false;
			}

			if (!bSequence)
			{
				if (!this.AcquisitionStart())
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Starts sequence capture and requires the camera to report BUSY right after; any other
		/// status counts as failure even if DcamCapture succeeded.
		/// </summary>
		private bool AcquisitionStart()
		{
			{
				// start acquisition
				if (!DcamSdk.DcamCapture(this.pHandle, DCAMCAP_START.SEQUENCE))
				{
					Provider.Current.WriteLog(new TraceLog { Information = "Error: dcam_capture()", });
					return false;
				}

				uint dwStatus = 0;
				if (!DcamSdk.DcamGetStatus(this.pHandle, ref dwStatus) || DCAMCAP_STATUS.BUSY != (DCAMCAP_STATUS)dwStatus)
				{
					Provider.Current.WriteLog(new TraceLog { Information = "Error: status must be BUSY", });
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Returns 1 on success and 0 when idling or freeing fails. Unlike CheckStatus it frees in
		/// READY without checking bBufferReady, and a failed status read only logs, so the switch
		/// runs on the initial zero.
		/// </summary>
		public int SuspendCapturing()
		{
			// stop acquisition
			uint dwStatus = 0;
			if (!DcamSdk.DcamGetStatus(this.pHandle, ref dwStatus))
			{
				Provider.Current.WriteLog(new TraceLog { Information = "Error: dcam_getstatus()", });
			}

			switch (dwStatus)
			{
				case (uint)DCAMCAP_STATUS.BUSY:
					if (!DcamSdk.DcamIdle(this.pHandle))
					{
						Provider.Current.WriteLog(new TraceLog { Information = "Error: dcam_idle()", });
						return 0;
					}

					goto case (uint)DCAMCAP_STATUS.READY;
				case (uint)DCAMCAP_STATUS.READY:
					if (!DcamSdk.DcamFreeFrame(this.pHandle))	// release buffer that is allocated to frame
					{
						Provider.Current.WriteLog(new TraceLog { Information = "Error: dcam_freeframe()", });
						return 0;
					}

					this.ResetBufferQueue();
					this.bBufferReady = false;
					break;
			}

			return 1;
		}

		/// <summary>
		/// Returns 0 once capture is resumed and 1 when the mode read fails, the mode is neither
		/// INTERNAL nor SOFTWARE, or StartCapturing fails.
		/// </summary>
		public int ResumeCapturing()
		{
			DCAM_TRIGMODE mode = DCAM_TRIGMODE.DCAM_TRIGMODE_SOFTWARE;
			if (!DcamSdk.DcamGetTriggerMode(this.pHandle, ref mode))
			{
				return 1;
			}

			bool isinternal;
			switch (mode)
			{
				case DCAM_TRIGMODE.DCAM_TRIGMODE_INTERNAL:
					isinternal = true;
					break;
				case DCAM_TRIGMODE.DCAM_TRIGMODE_SOFTWARE:
					isinternal = false;
					break;
				default:
					return 1;
			}

			// A changed mode needs the other loop, so the old task is stopped and awaited before
			// CreateGrabberThread(false) reallocates buffers and starts a new one; the same mode
			// only reallocates.
			if (this.acqMode != mode)
			{
				this.ExitGrabberThread();
				if (this.grabberTask != null)
				{
					Task.WaitAny(this.grabberTask);
				}

				this.CreateGrabberThread(false);
			}
			else
			{
				if (!this.StartCapturing(isinternal, this.bufcount))
				{
					return 1;
				}
			}

			this.acqMode = mode;

			return 0;
		}

		/// <summary>
		/// Waits in two stages for the frame of a software trigger. dwEvent arrives as the
		/// VVALIDBEGIN|FRAMEEND mask and leaves holding the last event DcamWait returned, which
		/// GrabThread passes to GrabErrorHandling.
		/// </summary>
		private bool CaptureFrame(ref uint dwEvent)
		{
			// wait finishing acquiring image frame. timeout nTimeout(ms)
			if (!DcamSdk.DcamWait(this.pHandle, ref dwEvent, (uint)this.nTimeOut))
			{
				Provider.Current.WriteLog(new TraceLog { Information = "Error: dcam_wait() DCAM_EVENT_VVALIDBEGIN return false " +  "", });
				return false;
			}

			this.WriteDcamEventToLog("", dwEvent);
			// GetEventStatus tests bits, so a value holding both events also takes this branch.
			if (GetEventStatus(dwEvent, (uint)DCAM_EVENT.DCAM_EVENT_VVALIDBEGIN))
			{
				this.Callback(1);

				dwEvent = (uint)DCAM_EVENT.DCAM_EVENT_FRAMEEND;

				if (!DcamSdk.DcamWait(this.pHandle, ref dwEvent, (uint)this.nTimeOut))
				{
					Provider.Current.WriteLog(new TraceLog { Information = "Error: dcam_wait() DCAM_EVENT.DCAM_EVENT_FRAMEEND return false", });
					return false;
				}

				this.WriteDcamEventToLog("", dwEvent);
				if (GetEventStatus(dwEvent, (uint)DCAM_EVENT.DCAM_EVENT_FRAMEEND))
				{
					this.Callback(2);

					this.capturedFrameCount++;
				}
				else
				{
					Provider.Current.WriteLog(new TraceLog { Information = "Error: unpredictable eventType" });

					return false;
				}
			}
			else
			{
				Provider.Current.WriteLog(new TraceLog { Information = "DCAM_EVENT_VVALIDBEGIN has skipped" });

				// unrecovarable leading time.
				// cannot ignore leading signal time at once.
				this.Callback(1);
				this.Callback((uint)DCAM_EVENT.DCAM_EVENT_FRAMEEND);
				this.capturedFrameCount++;
			}

			return true;
		}

		/// <summary>
		/// Waits for a frame end, then uses the transfer frame count to report every frame finished
		/// since the last report, so frames completed during one wait are all passed on.
		/// </summary>
		private bool CaptureFrameInternal(ref uint dwEvent, out bool isbufferoverflow)
		{
			isbufferoverflow = false;
			if (!DcamSdk.DcamWait(this.pHandle, ref dwEvent, (uint)this.nTimeOut))
			{
				Provider.Current.WriteLog(new TraceLog
				{
					Information = "Error: dcamwait_start(DCAM_EVENT_FRAMEEND) return false " + "",
				});
				return false;
			}

			this.WriteDcamEventToLog("", dwEvent);
			if (!GetEventStatus(dwEvent, (uint)DCAM_EVENT.DCAM_EVENT_FRAMEEND))
			{
				return false;
			}

			var transferinfo = new DCAMCAP_TRANSFERINFO(0);
			if (!DcamSdk.DcamCaptureTransferinfo(this.pHandle, ref transferinfo))
			{
				Provider.Current.WriteLog(new TraceLog
				{
					Information = "Error: dcamcap_transferinfo() return false " + "",
				});
				return false;
			}

			// With bufcount 4, capturedFrameCount 10 and nFrameCount 15, 10+4 < 15: more frames
			// are unreported than buffers exist. A count of 0 skips the check, so the first wait
			// never flags overflow.
			if (this.capturedFrameCount > 0 && this.capturedFrameCount + this.bufcount < transferinfo.nFrameCount)
			{
				isbufferoverflow = true;
				Provider.Current.WriteLog(new TraceLog { Information = "Error: Buffer overflow " });
				return false;
			}

			// Catch-up: capturedFrameCount 3 and nFrameCount 5 give two callback pairs and leave
			// the count at 5.
			while (this.capturedFrameCount < transferinfo.nFrameCount)
			{
				this.Callback(1);
				this.Callback((uint)DCAM_EVENT.DCAM_EVENT_FRAMEEND);
				this.capturedFrameCount++;
			}

			return true;
		}

		/// <summary>
		/// Each request fires one trigger and waits for that frame; on failure GrabErrorHandling
		/// logs and its result is not used. IsliveFinished is set after every request.
		/// </summary>
		private void GrabThread()
		{
			Thread.CurrentThread.Name = "DCAMGrabberThread: Ch " + this.nId;

			while (WaitHandle.WaitAny(this.autoEventArray) != 1)
			{
				int lostcounter = 0;
				uint dwEvent = (uint)(DCAM_EVENT.DCAM_EVENT_VVALIDBEGIN | DCAM_EVENT.DCAM_EVENT_FRAMEEND);

				// execute 1shot image aquisition. this function will return after exposure.
				if (!DcamSdk.DcamFireTrigger(this.pHandle))
				{
					Provider.Current.WriteLog(new TraceLog { Information = "Error: dcam_firetrigger()", });
				}
				// wait for dcam_firetrigger process complete
				// (exposure and image transfer to pc memory)
				else if (this.CaptureFrame(ref dwEvent))
				{
					this.IsliveFinished = true;
					continue;
				}

				this.GrabErrorHandling(dwEvent, ref lostcounter);
				this.IsliveFinished = true;
			}
		}

		/// <summary>
		/// Each request starts sequence acquisition, pulls frames until a stop condition, idles the
		/// camera and rebuilds the index ring. If AcquisitionStart fails, the request ends with
		/// IsliveFinished set and no frames.
		/// </summary>
		private void GrabThreadInternal()
		{
			Thread.CurrentThread.Name = "DCAMGrabberThreadInternal: Ch " + this.nId;

			while (WaitHandle.WaitAny(this.autoEventArray) != 1)
			{
				if (this.AcquisitionStart())
				{
					int lostcounter = 0;
					uint dwEvent = (uint)DCAM_EVENT.DCAM_EVENT_FRAMEEND;

					// Frames are pulled until GrabStop sets IsLiveCancel, a snap has its frames, a
					// buffer overflow occurs, or an error that GrabErrorHandling does not treat as recoverable.
					while (this.pHandle != IntPtr.Zero)
					{
						// Snap with nInputNum 1 ends once one frame is reported; the catch-up in
						// CaptureFrameInternal can leave capturedFrameCount above nInputNum.
						if (this.IsLiveCancel || (!this.islive && this.capturedFrameCount >= this.nInputNum))
						{
							break;
						}

						if (this.CaptureFrameInternal(ref dwEvent, out bool isbufferoverflow) == false)
						{
							if (isbufferoverflow)
							{
								Common.ProviderBase<object>.WriteTraceLog("frame skipped in bufferoverflow");
								this.Callback((uint)DCAM_EVENT.CUSTOM_BUFFER_OVERFLOW);
								break;
							}

							if (!this.GrabErrorHandling(dwEvent, ref lostcounter))
							{
								break;
							}
						}
					}

					// Runs on every exit from the inner loop, so the next request can start
					// capture again.
					if (!DcamSdk.DcamIdle(this.pHandle))
					{
						Provider.Current.WriteLog(new TraceLog { Information = "Error: dcam_idle()", });
					}
				}

				this.IsliveFinished = true;

				this.ResetBufferQueue();
			}
		}

		/// <summary>
		/// Logs the event and the camera's last error: true means the caller may keep capturing,
		/// false means stop. Timeouts and lost or missing frames both send CUSTOM_BUFFER_TIMEOUT;
		/// lostcounter counts only the latter.
		/// </summary>
		private bool GrabErrorHandling(uint dwEvent, ref int lostcounter)
		{
			// usually it's the timeout error.

			this.WriteDcamEventToLog("Error: ", dwEvent);

			var errTextBuf = new StringBuilder(256);
			DCAMERR err = DcamSdk.DcamGetLastError(this.pHandle, errTextBuf);

			Provider.Current.WriteLog(new TraceLog { Information = "Error: errCode: " + err.ToString() + ", errMessage: " + errTextBuf, });

			if (err == DCAMERR.TIMEOUT)
			{
				Common.ProviderBase<object>.WriteTraceLog("in DCAMERR.TIMEOUT");
				Provider.Current.WriteLog(new TraceLog { Information = "Error: DCAMERR_TIMEOUT" });
				this.Callback((uint)DCAM_EVENT.CUSTOM_BUFFER_TIMEOUT);
				return true;
			}

			if (err == DCAMERR.LOSTFRAME || err == DCAMERR.MISSINGFRAME_TROUBLE)
			{
				Common.ProviderBase<object>.WriteTraceLog("in DCAMERR.LOSTFRAME || err == DCAMERR.MISSINGFRAME_TROUBLE");
				lostcounter++;
				Provider.Current.WriteLog(new TraceLog { Information = "Error: DCAMERR_LOSTFRAME " + "lostcount: " + lostcounter, });
				this.Callback((uint)DCAM_EVENT.CUSTOM_BUFFER_TIMEOUT);
				return true;
			}

			// ABORT and INVALIDHANDLE skip this extra log line but still return false.
			if (err != DCAMERR.ABORT && err != DCAMERR.INVALIDHANDLE)
			{
				Provider.Current.WriteLog(new TraceLog { Information = "Error: NOT ( DCAMERR_TIMEOUT || DCAMERR_LOSTFRAME || DCAMERR_ABORT || DCAMERR_INVALIDHANDLE )" });
			}

			return false;
		}

		/// <summary>
		/// True only when every bit of dwEvent is set in src: src 6 and dwEvent 2 give 6&amp;2 = 2,
		/// true; dwEvent 1 gives 0, false.
		/// </summary>
		private static bool GetEventStatus(uint src, uint dwEvent)
		{
			src &= dwEvent;
			if (src == dwEvent)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Enum.ToObject accepts any number, so values matching no single member, such as combined
		/// bits, still log in the default enum text form.
		/// </summary>
		private void WriteDcamEventToLog(string infomation, uint dwEvent)
		{
			Enum DCAM_EVENTNAME = (Enum)Enum.ToObject(typeof(DCAM_EVENT), dwEvent);
			Provider.Current.WriteLog(new TraceLog { Information = string.Format("DCAM_EVENT NAME: {0}{1} dwEventValue: {2}", infomation, DCAM_EVENTNAME, dwEvent), });
		}

		#endregion

	}
}
