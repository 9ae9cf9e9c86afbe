/*
 * Drives one pylon camera as a frame grabber, from opening the device to delivering frames as
 * bitmaps, files or raw bytes. The constructor counts live instances, initialises the pylon
 * library for the first one and enumerates cameras. Initiate picks the camera whose serial number
 * equals Description and opens it through PylonOpen. StartCapture and Capture start a worker
 * thread in Execute, which registers buffers, waits for grab results and appends each frame to
 * m_GrabbedBuffers under m_LockObject, converting it first if needed. GetBitmap, SnapToFile and
 * GetBuffer read that queue and render into cached bitmaps. Dispose stops the thread, closes the
 * camera and terminates the library when the last instance goes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using PylonC.NET;
using DRAVALIN.Diagnostics;
using DRAVALIN.CommonUtility;

namespace DRAVALIN.Device
{
    /// <summary>
    /// Holds one camera's device, stream grabber, buffers and grab thread, and exposes them through
    /// the UTFrameGrabber overrides and a set of single-handler delegates.
    /// </summary>
    public class UTPylon : UTFrameGrabber
    {
        /// <summary>
        /// Number of live instances, raised by the constructor and lowered once by Dispose; it
        /// decides when the pylon library is initialised and terminated.
        /// </summary>
        public static int StaticNumOfDevice = 0;

        public UTPylon()
        {
            // The count goes up before the check below, so only the instance that takes it from 0
            // to 1 initialises pylon; a third instance sees 3 and skips the call.
            StaticNumOfDevice++;

            m_GrabThread = null;
            m_LockObject = new Object();
            m_Buffers = new Dictionary<PYLON_STREAMBUFFER_HANDLE, PylonBuffer<Byte>>();
            m_GrabbedBuffers = new List<PylonGrabResult>();
            m_hGrabber = new PYLON_STREAMGRABBER_HANDLE();
            m_hDevice = new PYLON_DEVICE_HANDLE();
            m_hRemovalCallback = new PYLON_DEVICECALLBACK_HANDLE();
            m_hConverter = new PYLON_IMAGE_FORMAT_CONVERTER_HANDLE();
            m_CallbackHandler = new DeviceCallbackHandler();
            // A camera removal reported by pylon reaches RemovalCallBackHandle, which clears the
            // grab thread's run flag.
            m_CallbackHandler.CallbackEvent += new DeviceCallbackHandler.DeviceCallback(RemovalCallBackHandle);
            m_DeviceIndex = 0;
            m_Bitmap32 = null;
            m_Bitmap24 = null;

            if (StaticNumOfDevice == 1)
            {
                PylonC.NET.Pylon.Initialize();
            }
            // Each instance enumerates cameras at construction; Initiate searches this list, and
            // DeviceList exposes it.
            m_DeviceList = PylonDeviceEnumerator.EnumerateDevices();
        }

        #region IDisposable Members

        public override void Dispose()
        {
            // A second Dispose finds the handles released and does nothing, so each instance
            // lowers the shared count once.
            if (m_hGrabber == null) return;

            // Clearing the run flag ends the grab loop, and Join waits until Execute has returned,
            // so the grab is cleaned up before the camera is closed.
            if ((m_GrabThread != null) && (m_GrabThread.IsAlive))
            {
                m_GrabThreadRun = false;
                m_GrabThread.Join();
            }
            m_GrabThread = null;

            // Close runs while m_hGrabber and m_hDevice are still set, because PylonClose reads
            // their IsValid before the lines below null them.
            this.Close();

            if (m_Buffers != null)
            {
                foreach (KeyValuePair<PYLON_STREAMBUFFER_HANDLE, PylonBuffer<Byte>> pair in m_Buffers)
                {
                    pair.Value.Dispose();
                }
                m_Buffers.Clear();
            }
            m_Buffers = null;

            if(m_GrabbedBuffers != null)
            {
                m_GrabbedBuffers.Clear();
            }
            m_GrabbedBuffers = null;

            m_LockObject = null;
            m_hGrabber = null;
            m_hDevice = null;
            m_hRemovalCallback = null;

            m_hConverter = null;
            m_CallbackHandler = null;

            if (m_DeviceList != null)
            {
                m_DeviceList.Clear();
            }
            m_DeviceList = null;

            // Terminate runs only when this was the last live instance: with two instances, the
            // first Dispose leaves the count at 1 and the library stays initialised.
            StaticNumOfDevice--;
            if (StaticNumOfDevice == 0)
            {
                Pylon.Terminate();
            }

            if (m_Bitmap32 != null)
            {
                m_Bitmap32.Dispose();
            }
            m_Bitmap32 = null;

            if (m_Bitmap24 != null)
            {
                m_Bitmap24.Dispose();
            }
            m_Bitmap24 = null;

            if (m_SetupForm != null)
            {
                m_SetupForm.Dispose();
            }
            m_SetupForm = null;

            // Keeps the finalizer from running Dispose a second time once teardown is done.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs Dispose for an instance that was never disposed, so the full teardown, including
        /// the thread Join and the pylon calls, then happens on the finalizer thread.
        /// </summary>
        ~UTPylon()
        {
            this.Dispose();
        }

        #endregion

        #region IDevice Members

        /// <summary>
        /// Looks up the camera whose serial number equals Description and opens it; Description
        /// must be set before this call.
        /// </summary>
        public override Boolean Initiate()
        {
            m_DeviceIndex = (UInt32)m_DeviceList.FindIndex(delegate(PylonDeviceEnumerator.Device i)
            {
                return i.SerialNum == this.Description;
            });
            // FindIndex gives -1 when no serial matches; the UInt32 cast turns that into
            // 4294967295, which fails the comparison with Count, so Initiate returns false without
            // creating a device.
            return ((m_DeviceIndex >= 0) && (m_DeviceList.Count > 0) && (m_DeviceIndex <= m_DeviceList.Count))
                        ? PylonOpen(Pylon.CreateDeviceByIndex(m_DeviceIndex)) : false;
        }

        /// <summary>
        /// Outside the form-control display mode this stops capture and raises the device-selected
        /// delegate; the result is true in every case.
        /// </summary>
        public override Boolean ReInitiate()
        {
            if (this.m_DisplayMode != DISPLAYMODE.DISPLAYMODE_FORMCTRL)
            {
                HandleOnVideoDeviceSelected(null, null);
            }
            return true;
        }

        public override void Close()
        {
            PylonClose();
        }

        /// <summary>
        /// Each call disposes the previous setup form and builds a new one bound to this instance,
        /// so a form returned earlier is no longer usable.
        /// </summary>
        public override iSetupForm GetSetupForm()
        {
            if (null != m_SetupForm)
            {
                m_SetupForm.Dispose();
            }
            m_SetupForm = null;

            if (null == m_SetupForm)
            {
                m_SetupForm = new PylonSetupForm(this);
            }
            return m_SetupForm;
        }

        /// <summary>
        /// The XML and parameter overrides add nothing here and pass straight to the base class.
        /// </summary>
        public override Boolean LoadFromElement(System.Xml.XmlElement pXmlElement)
        {
            return base.LoadFromElement(pXmlElement);
        }

        public override Boolean SaveToElement(System.Xml.XmlElement pXmlElement)
        {
            return base.SaveToElement(pXmlElement);
        }

        public override Boolean LoadFromElement(System.Xml.Linq.XElement pXElement)
        {
            return base.LoadFromElement(pXElement);
        }

        public override Boolean SaveToElement(System.Xml.Linq.XElement pXElement)
        {
            return base.SaveToElement(pXElement);
        }

        public override Boolean GetParameter(string aParameter, ref object aValue)
        {
            return base.GetParameter(aParameter, ref aValue);
        }

        public override Boolean SetParameter(string aParameter, object aValue)
        {
            return base.SetParameter(aParameter, aValue);
        }

        /// <summary>
        /// The handle is ignored; frames reach callers through GetBitmap, SnapToFile, GetBuffer and
        /// the acquisition delegate instead.
        /// </summary>
        public override void SetDisplayHandle(IntPtr pDisplayHandle)
        {
            //Do nothing
        }

        /// <summary>
        /// Starts continuous acquisition with 10 buffers, only when the camera is open and no grab
        /// is running; otherwise it returns false.
        /// </summary>
        public override Boolean StartCapture()
        {
            Boolean isStarted = false;
            if (m_Open && (!m_GrabThreadRun))
            {
                m_NumberOfBuffersUsed = 10;
                m_GrabOnce = false;
                // The run flag is set before the thread starts, so a second StartCapture or
                // Capture in the meantime sees it and returns false.
                m_GrabThreadRun = true;
                m_GrabThread = new System.Threading.Thread(new System.Threading.ThreadStart(Execute));
                m_GrabThread.Start();
                isStarted = true;
            }
            return isStarted;
        }

        /// <summary>
        /// Clears the run flag and waits for Execute to finish; Execute rechecks the flag after
        /// each wait of up to 1000 ms, then runs CleanUpGrab, so Join can take about a second.
        /// Returns true even when nothing was running.
        /// </summary>
        public override Boolean StopCapture()
        {
            if (m_Open && (m_GrabThreadRun))
            {
                this.m_GrabThreadRun = false;
                if (null != m_GrabThread) { m_GrabThread.Join(); }
                m_GrabThread = null;
            }
            return true;
        }

        /// <summary>
        /// Grabs a single frame with one buffer; m_GrabOnce makes Execute stop after the first
        /// grabbed frame, and the call returns without waiting for it.
        /// </summary>
        public override Boolean Capture()
        {
            Boolean isStarted = false;
            if (m_Open && (!m_GrabThreadRun))
            {
                m_NumberOfBuffersUsed = 1;
                m_GrabOnce = true;
                m_GrabThreadRun = true;
                m_GrabThread = new System.Threading.Thread(new System.Threading.ThreadStart(Execute));
                m_GrabThread.Start();
                isStarted = true;
            }
            return isStarted;
        }

        public override Boolean GetBuffer(IntPtr hBuffer, ref UInt64 aBufferSize)
        {
            Boolean lockTaken = false;
            Object lockObject = null;
            try
            {
                // Enter with ref lockTaken, paired with the finally below, releases the lock only
                // if it was taken; the local copy makes Exit use the same object that Enter
                // locked.
                Monitor.Enter(lockObject = m_LockObject, ref lockTaken);
                if ((m_GrabbedBuffers.Count > 0))
                {
                    // Copies the oldest queued frame, not the newest, and sets aBufferSize to its
                    // byte count. The destination must hold at least that many bytes; a null
                    // destination gets the byte count alone.
                    aBufferSize = (UInt64)m_GrabbedBuffers[0].ImageData.Buffer.LongLength;
                    if (hBuffer != IntPtr.Zero)
                    {
                        // Pinning keeps the managed array at a fixed address during the unmanaged
                        // copy; the handle is freed at once so the array can move again.
                        GCHandle hImgBuf = GCHandle.Alloc(m_GrabbedBuffers[0].ImageData.Buffer, GCHandleType.Pinned);
                        Win32Warpper.CopyMemory(hBuffer, hImgBuf.AddrOfPinnedObject(), aBufferSize);
                        hImgBuf.Free();
                    }
                }
            }
            finally
            {
                if (lockTaken) Monitor.Exit(lockObject);
            }
            // The result reports only whether a destination was given; when the queue is empty,
            // aBufferSize keeps the value the caller passed in.
            return (hBuffer != IntPtr.Zero);
        }

        /// <summary>
        /// Saves as JPEG by default.
        /// </summary>
        public override Boolean SnapToFile(string aFileName)
        {
            return this.SnapToFile(aFileName, ImageFormat.Jpeg);
        }

        /// <summary>
        /// Takes the newest queued frame, writes it into the 32bpp staging bitmap, converts that to
        /// the 24bpp bitmap and saves it in the chosen format. Returns false with no file written
        /// when no frame is queued.
        /// </summary>
        public override Boolean SnapToFile(string aFileName, ImageFormat aType)
        {
            bool isSuccess = false;
            PylonImage pImg = this.GetLatestImage();

            if (pImg == null)
                return isSuccess;

            GCHandle hImgBuf = GCHandle.Alloc(pImg.Buffer, GCHandleType.Pinned);
            // The staging bitmap is reused while the frame size is unchanged; a new size from
            // EnqueueTakenImage disposes it and creates one of the new size.
            if (m_Bitmap32 == null || m_Bitmap32.Width != m_Width || m_Bitmap32.Height != m_Height)
            {
                if (m_Bitmap32 != null)
                {
                    m_Bitmap32.Dispose();
                    m_Bitmap32 = null;
                }
            }
            if (m_Bitmap32 == null)
                m_Bitmap32 = new Bitmap(m_Width, m_Height, PixelFormat.Format32bppArgb);

            Rectangle pRectangle = new Rectangle(0, 0, m_Bitmap32.Width, m_Bitmap32.Height);
            BitmapData pBitmapData = m_Bitmap32.LockBits(pRectangle, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            // A colour frame copies Stride × Height bytes. A 32bpp bitmap has a stride of Width × 4,
            // so a 1280 × 1024 frame copies 5,242,880 bytes, and the pinned source buffer must hold
            // at least that many. A Mono8 frame has one byte a pixel and is spread to grey.
            if (pImg.Color) Win32Warpper.CopyMemory(pBitmapData.Scan0, hImgBuf.AddrOfPinnedObject(), (ulong)(pBitmapData.Stride * pBitmapData.Height));
            else CopyMono8(pImg, pBitmapData);
            m_Bitmap32.UnlockBits(pBitmapData);
            pBitmapData = null;
            hImgBuf.Free();

            if (m_Bitmap24 == null || m_Bitmap24.Width != m_Width || m_Bitmap24.Height != m_Height)
            {
                if (m_Bitmap24 != null)
                {
                    m_Bitmap24.Dispose();
                    m_Bitmap24 = null;
                }
            }
            if (m_Bitmap24 == null)
            {
                m_Bitmap24 = new Bitmap(m_Width, m_Height, PixelFormat.Format24bppRgb);
            }

            // Drawing the 32bpp image onto the 24bpp one converts the pixel format and drops the
            // alpha channel before saving.
            Graphics pGraphics = Graphics.FromImage(m_Bitmap24);
            try
            {
                pGraphics.DrawImage(m_Bitmap32, new Rectangle(0, 0, m_Width, m_Height));
            }
            finally
            {
                if (pGraphics != null) pGraphics.Dispose();
            }

            // FileMode.Create overwrites an existing file of that name. m_Bitmap24 is the object
            // GetBitmap returns, so a snapshot redraws a bitmap a caller may still hold.
            using (FileStream pSaveFileStream = new FileStream(aFileName, FileMode.Create))
            {
                m_Bitmap24.Save(pSaveFileStream, aType);
                pSaveFileStream.Flush();
                pSaveFileStream.Close();
            }

            isSuccess = true;
            pImg = null;
            return isSuccess;
        }

        /// <summary>
        /// Saves a centred crop of iXSize × iYSize from the newest frame. For a 1280 × 1024 frame
        /// and a 640 × 480 request, the source starts at x = 640 − 320 = 320 and y = 512 − 240 =
        /// 272.
        /// </summary>
        public override Boolean SnapToFile(string aFileName, ImageFormat aType, int iXSize, int iYSize)
        {
            bool isSuccess = false;
            PylonImage pImg = this.GetLatestImage();

            if (pImg == null)
                return isSuccess;

            GCHandle hImgBuf = GCHandle.Alloc(pImg.Buffer, GCHandleType.Pinned);

            if (m_Bitmap32 == null || m_Bitmap32.Width != m_Width || m_Bitmap32.Height != m_Height)
            {
                if (m_Bitmap32 != null)
                {
                    m_Bitmap32.Dispose();
                    m_Bitmap32 = null;
                }
            }
            if (m_Bitmap32 == null)
                m_Bitmap32 = new Bitmap(m_Width, m_Height, PixelFormat.Format32bppArgb);

            Rectangle pRectangle = new Rectangle(0, 0, m_Bitmap32.Width, m_Bitmap32.Height);
            BitmapData pBitmapData = m_Bitmap32.LockBits(pRectangle, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            if (pImg.Color) Win32Warpper.CopyMemory(pBitmapData.Scan0, hImgBuf.AddrOfPinnedObject(), (ulong)(pBitmapData.Stride * pBitmapData.Height));
            else CopyMono8(pImg, pBitmapData);
            m_Bitmap32.UnlockBits(pBitmapData);
            pBitmapData = null;
            hImgBuf.Free();

            // The 24bpp bitmap takes the requested size here, so the next GetBitmap or full-size
            // snapshot finds a size mismatch and recreates it at frame size.
            if (m_Bitmap24 == null || m_Bitmap24.Width != iXSize || m_Bitmap24.Height != iYSize)
            {
                if (m_Bitmap24 != null)
                {
                    m_Bitmap24.Dispose();
                    m_Bitmap24 = null;
                }
            }
            if (m_Bitmap24 == null)
            {
                m_Bitmap24 = new Bitmap(iXSize, iYSize, PixelFormat.Format24bppRgb);
            }

            Graphics pGraphics = Graphics.FromImage(m_Bitmap24);
            int iCopyXSize = 0, iCopyYSize = 0, iCopyXStep = 0, iCopyYStep = 0;
            try
            {
                // A request wider than the frame copies the whole width from x = 0 into the left
                // of the destination; the rest of the destination is not drawn. Height is handled
                // the same way below.
                if (m_Bitmap32.Width < iXSize)
                {
                    iCopyXSize = m_Bitmap32.Width;
                    iCopyXStep = 0;
                }
                else
                {
                    iCopyXSize = iXSize;
                    iCopyXStep = m_Bitmap32.Width / 2 - iXSize / 2;
                }

                if (m_Bitmap32.Height < iYSize)
                {
                    iCopyYSize = m_Bitmap32.Height;
                    iCopyYStep = 0;
                }
                else
                {
                    iCopyYSize = iYSize;
                    iCopyYStep = m_Bitmap32.Height / 2 - iYSize / 2;
                }

                pGraphics.DrawImage(m_Bitmap32, new Rectangle(0, 0, iCopyXSize, iCopyYSize),
                    new Rectangle(iCopyXStep, iCopyYStep, iCopyXSize, iCopyYSize), GraphicsUnit.Pixel);
            }
            finally
            {
                if (pGraphics != null) pGraphics.Dispose();
            }

            using (FileStream pSaveFileStream = new FileStream(aFileName, FileMode.Create))
            {
                m_Bitmap24.Save(pSaveFileStream, aType);
                pSaveFileStream.Flush();
                pSaveFileStream.Close();
            }

            isSuccess = true;
            pImg = null;
            return isSuccess;
        }

        /// <summary>
        /// Renders the newest frame into the cached 24bpp bitmap and returns that object itself,
        /// not a copy. Later GetBitmap or SnapToFile calls redraw it, and Dispose of this instance
        /// disposes it. Returns null when no frame is queued.
        /// </summary>
        public override System.Drawing.Bitmap GetBitmap()
        {
            PylonImage pImg = this.GetLatestImage();

            if (pImg == null)
                return null;

            GCHandle hImgBuf = GCHandle.Alloc(pImg.Buffer, GCHandleType.Pinned);
            if (m_Bitmap32 == null || m_Bitmap32.Width != m_Width || m_Bitmap32.Height != m_Height)
            {
                if (m_Bitmap32 != null)
                {
                    m_Bitmap32.Dispose();
                    m_Bitmap32 = null;
                }
            }
            if (m_Bitmap32 == null)
                m_Bitmap32 = new Bitmap(m_Width, m_Height, PixelFormat.Format32bppArgb);

            Rectangle pRectangle = new Rectangle(0, 0, m_Bitmap32.Width, m_Bitmap32.Height);
            BitmapData pBitmapData = m_Bitmap32.LockBits(pRectangle, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            if (pImg.Color) Win32Warpper.CopyMemory(pBitmapData.Scan0, hImgBuf.AddrOfPinnedObject(), (ulong)(pBitmapData.Stride * pBitmapData.Height));
            else CopyMono8(pImg, pBitmapData);
            m_Bitmap32.UnlockBits(pBitmapData);
            pBitmapData = null;
            hImgBuf.Free();

            if (m_Bitmap24 == null || m_Bitmap24.Width != m_Width || m_Bitmap24.Height != m_Height)
            {
                if (m_Bitmap24 != null)
                {
                    m_Bitmap24.Dispose();
                    m_Bitmap24 = null;
                }
            }
            if (m_Bitmap24 == null)
            {
                m_Bitmap24 = new Bitmap(m_Width, m_Height, PixelFormat.Format24bppRgb);
            }

            Graphics pGraphics = Graphics.FromImage(m_Bitmap24);
            try
            {
                pGraphics.DrawImage(m_Bitmap32, new Rectangle(0, 0, m_Width, m_Height));
            }
            finally
            {
                if (pGraphics != null) pGraphics.Dispose();
            }

            pImg = null;
            return m_Bitmap24;
        }

        /// <summary>
        /// These overrides do nothing for this device.
        /// </summary>
        public override void SetVideoDevice(int aIndex)
        {
        }

        public override void SetVideoSize(int aIndex)
        {

        }

        public override void SetVideoType(int aIndex)
        {

        }

        public override void ShowDialog()
        {

        }

        #endregion

        #region Basler Pylon Method

        /// <summary>
        /// Handle set by PylonOpen; it becomes invalid once PylonClose runs.
        /// </summary>
        public PYLON_DEVICE_HANDLE hDevice
        {
            get
            {
                return m_hDevice;
            }
        }

        /// <summary>
        /// Reads the device's node map on each call instead of the cached m_hNodeMap; when the
        /// camera is closed or removed it returns a new, empty NODE_HANDLE.
        /// </summary>
        public NODE_HANDLE GetNodeFromDevice(string name)
        {
            if (this.m_Open && !this.m_Removed)
            {
                NODEMAP_HANDLE hMapNodes = Pylon.DeviceGetNodeMap(m_hDevice);
                return GenApi.NodeMapGetNode(hMapNodes, name);
            }
            return new NODE_HANDLE();
        }

        /// <summary>
        /// Returns the oldest queued frame without removing it. The image wraps the queued buffer's
        /// array, so its bytes belong to the grab buffer until ReleaseImage hands that buffer back
        /// to the grabber.
        /// </summary>
        public PylonImage GetCurrentImage()
        {
            Boolean lockTaken = false;
            Object lockObject = null;
            try
            {
                Monitor.Enter(lockObject = m_LockObject, ref lockTaken);
                if (m_GrabbedBuffers.Count > 0)
                {
                    return m_GrabbedBuffers[0].ImageData;
                }
            }
            finally
            {
                if (lockTaken) Monitor.Exit(lockObject);
            }
            return null;
        }

        /// <summary>
        /// Releases queued frames until one is left and returns it; with three queued, the two
        /// older are released and the third is returned. ReleaseImage takes the same lock again,
        /// which Monitor allows on the owning thread.
        /// </summary>
        public PylonImage GetLatestImage()
        {
            Object lockObject = null;
            Boolean lockTaken = false;
            try
            {
                Monitor.Enter(lockObject = m_LockObject, ref lockTaken);
                while (m_GrabbedBuffers.Count > 1)
                {
                    ReleaseImage();
                }
                if (m_GrabbedBuffers.Count > 0)
                {
                    return m_GrabbedBuffers[0].ImageData;
                }
            }
            finally
            {
                if (lockTaken) Monitor.Exit(lockObject);
            }
            return null;
        }

        #region Common Controls

        /// <summary>
        /// Writes the GainRaw integer node, clamped to its range, and returns true only when the
        /// node is writable. With a range of 0..500, 600 writes 500 and 123.7 writes 123, since the
        /// cast truncates.
        /// </summary>
        public override Boolean SetGain(double iValue)
        {
            bool isSuccess = false;
            NODE_HANDLE hNodeGain;
            int iMaxValue;
            int iMinValue;

            // The check is on the device handle, not m_Open, and the node comes from the node map
            // cached by PylonOpen.
            if (this.m_hDevice.IsValid)
            {
                hNodeGain = GenApi.NodeMapGetNode(this.m_hNodeMap, "GainRaw");
                if (GenApi.NodeIsWritable(hNodeGain))
                {

                    iMaxValue = (int)GenApi.IntegerGetMax(hNodeGain);
                    iMinValue = (int)GenApi.IntegerGetMin(hNodeGain);
                    if (iValue >= iMaxValue)
                    {
                        GenApi.IntegerSetValue(hNodeGain, iMaxValue);
                    }
                    else if (iValue <= iMinValue)
                    {
                        GenApi.IntegerSetValue(hNodeGain, iMinValue);
                    }
                    else
                    {
                        GenApi.IntegerSetValue(hNodeGain, (int)iValue);
                    }
                    isSuccess = true;
                }
                hNodeGain = null;
            }

            return isSuccess;
        }

        /// <summary>
        /// Writes the ExposureTimeAbs float node, clamped to its limits, and returns true only when
        /// the node is writable. The limits are truncated to int before comparing, while a value
        /// between them is written unchanged as a double.
        /// </summary>
        public override bool SetExposureTime(double iValue)
        {
            bool isSuccess = false;
            NODE_HANDLE hNodeExposure;
            int iMaxValue;
            int iMinValue;

            if (this.m_hDevice.IsValid)
            {
                hNodeExposure = GenApi.NodeMapGetNode(this.m_hNodeMap, "ExposureTimeAbs");
                if (GenApi.NodeIsWritable(hNodeExposure))
                {

                    iMaxValue = (int)GenApi.FloatGetMax(hNodeExposure);
                    iMinValue = (int)GenApi.FloatGetMin(hNodeExposure);
                    if (iValue >= iMaxValue)
                    {
                        GenApi.FloatSetValue(hNodeExposure, iMaxValue);
                    }
                    else if (iValue <= iMinValue)
                    {
                        GenApi.FloatSetValue(hNodeExposure, iMinValue);
                    }
                    else
                    {
                        GenApi.FloatSetValue(hNodeExposure, iValue);
                    }
                    isSuccess = true;
                }
                hNodeExposure = null;
            }

            return isSuccess;
        }
        #endregion

        #region Event Method

        /// <summary>
        /// Stops capture and raises the device-selected delegate, outside the form-control display
        /// mode only.
        /// </summary>
        private void HandleOnVideoDeviceSelected(object sender, EventArgs e)
        {
            this.StopCapture();
            if ((null != m_DelegateOnDeviceSelected) && (this.m_DisplayMode != DISPLAYMODE.DISPLAYMODE_FORMCTRL))
            {
                this.m_DelegateOnDeviceSelected();
            }
        }

        /// <summary>
        /// m_Open is set before the delegate runs, so handlers see the device as open.
        /// </summary>
        protected void OnDeviceOpenedEvent()
        {
            this.m_Open = true;
            if (null != m_DelegateOnDeviceOpened) m_DelegateOnDeviceOpened();
        }

        protected void OnDeviceClosingEvent()
        {
            // m_Open is cleared at the start of closing, so StartCapture and Capture refuse while
            // PylonClose is tearing down.
            this.m_Open = false;
            if (null != m_DelegateOnDeviceClosing) m_DelegateOnDeviceClosing();
        }

        protected void OnDeviceClosedEvent()
        {
            this.m_Open = false;
            if (null != m_DelegateOnDeviceClosed) m_DelegateOnDeviceClosed();
        }

        protected void OnGrabbingStartedEvent()
        {
            if (null != m_DelegateOnGrabbingStarted) m_DelegateOnGrabbingStarted();
        }

        protected void OnImageReadyEvent()
        {
            // Passes this device's ID so a shared handler can tell which grabber produced the
            // frame.
            if (null != m_DelegateOnImageReady) m_DelegateOnImageReady(ID);
        }

        protected void OnGrabbingStoppedEvent()
        {
            if (null != m_DelegateOnGrabbingStopped) m_DelegateOnGrabbingStopped();
        }

        protected void OnGrabErrorEvent(Exception grabException, String additionalErrorMessage)
        {
            if (null != m_DelegateOnGrabError) m_DelegateOnGrabError(grabException, additionalErrorMessage);
        }

        /// <summary>
        /// Called by pylon through DeviceCallbackHandler when the camera is removed. Clearing the
        /// run flag ends the Execute loop, and m_Removed keeps Execute's catch from raising
        /// OnGrabError for the failure that follows.
        /// </summary>
        protected void RemovalCallBackHandle(PYLON_DEVICE_HANDLE hDevice)
        {
            this.m_Removed = true;
            this.m_GrabThreadRun = false;

            if (null != m_DelegateOnDeviceRemoved) m_DelegateOnDeviceRemoved();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Combines GenApi's last error message and detail into one string for logs and error
        /// delegates.
        /// </summary>
        private String GetLastErrorMessage()
        {
            return String.Format("Error:{0}\nDetial:{1}\n", GenApi.GetLastErrorMessage(), GenApi.GetLastErrorDetail());
        }

        /// <summary>
        /// Spreads each Mono8 byte to a grey BGRA pixel of the locked 32bpp bitmap.
        /// </summary>
        private static void CopyMono8(PylonImage aImage, BitmapData aBitmapData)
        {
            // Assumes one source byte per pixel in packed rows; a 32bpp bitmap's stride is Width ×
            // 4, so the packed Int32 array maps onto the locked rows with no padding.
            Int32[] pixels = new Int32[aBitmapData.Width * aBitmapData.Height];
            for (int i = 0; i < pixels.Length; i++)
            {
                // A grey byte 0x40 times 0x010101 gives 0x404040, and OR with 0xFF000000 gives
                // 0xFF404040: equal blue, green and red with full alpha.
                pixels[i] = unchecked((Int32)0xFF000000) | (aImage.Buffer[i] * 0x010101);
            }
            Marshal.Copy(pixels, 0, aBitmapData.Scan0, pixels.Length);
        }

        /// <summary>
        /// Keeps the message in m_LastError and also sends it to the shared log handler.
        /// </summary>
        private void UpdateLastError()
        {
            this.m_LastError = GetLastErrorMessage();
            UtLogHandler.Instance().HandleError(new UtException(m_LastError));
        }

        /// <summary>
        /// Grab thread body. It raises the started event, sets up the grab and loops while the run
        /// flag is set: waiting for a result, queueing a grabbed frame, running the callbacks and
        /// handing the buffer back. It ends with CleanUpGrab and the stopped event. Any exception
        /// ends the loop, and the catch does its own cleanup and reporting.
        /// </summary>
        private void Execute()
        {
            PylonGrabResult_t grabResult;
            PylonImage pImg;
            GCHandle hImgBuf;
            Object lockObject = null;
            OnGrabbingStartedEvent();
            try
            {
                SetupGrab();
                while (m_GrabThreadRun)
                {
                    // A wait times out after 1000 ms, and continue goes back to the loop test, so
                    // a cleared run flag is noticed within about a second even when no frames
                    // arrive.
                    if (!Pylon.WaitObjectWait(m_hWait, 1000))
                    {
                        {
                            Boolean lockTaken = false;
                            try
                            {
                                Monitor.Enter(lockObject = m_LockObject, ref lockTaken);
                                // A timeout is logged only when the queue does not hold all of the
                                // buffers in use; a queue holding every buffer counts as a stalled
                                // consumer, not a grab timeout.
                                if (m_GrabbedBuffers.Count != m_NumberOfBuffersUsed)
                                {
                                    UtLogHandler.Instance().HandleError(new UtException("A grab timeout occurred."));
                                }
                            }
                            finally
                            {
                                if (lockTaken) Monitor.Exit(lockObject);
                            }
                            continue;
                        }
                    }
                    // A failed retrieve is logged, but the loop still goes on to test grabResult's
                    // status.
                    if (!Pylon.StreamGrabberRetrieveResult(m_hGrabber, out grabResult))
                    {
                        UtLogHandler.Instance().HandleError(new UtException("Failed to retrieve a grab result."));
                    }
                    if (grabResult.Status == EPylonGrabStatus.Grabbed)
                    {
                        EnqueueTakenImage(grabResult);
                        {
                            Boolean lockTaken = false;
                            try
                            {
                                Monitor.Enter(lockObject = m_LockObject, ref lockTaken);
                                pImg = GetLatestImage();
                                if (pImg != null && m_DelegateOnAcquisition != null)
                                {
                                    // The acquisition delegate gets the pinned address and byte
                                    // length; the address is valid only during the call, because
                                    // the pin is freed right after it.
                                    hImgBuf = GCHandle.Alloc(pImg.Buffer, GCHandleType.Pinned);
                                    m_DelegateOnAcquisition(hImgBuf.AddrOfPinnedObject(),
                                                            (UInt64)pImg.Buffer.LongLength,
                                                            false);
                                    hImgBuf.Free();
                                }
                                pImg = null;
                                // Image-ready handlers run on the grab thread inside the lock, so
                                // a handler that calls GetBitmap or GetBuffer re-enters the lock
                                // and sees this frame.
                                OnImageReadyEvent();
                            }
                            finally
                            {
                                if (lockTaken) Monitor.Exit(lockObject);
                            }
                        }
                        // Removes the frame and requeues its buffer. Each frame is therefore in
                        // the queue only between EnqueueTakenImage and this call.
                        ReleaseImage();
                        // In single-frame mode the loop ends after the first grabbed frame, and
                        // cleanup runs as on a normal stop.
                        if (m_GrabOnce)
                        {
                            m_GrabThreadRun = false;
                            break;
                        }
                    }
                    else if (grabResult.Status == EPylonGrabStatus.Failed)
                    {
                        // The error code is formatted as eight hex digits; e.g. 3774873620 appears
                        // as E1000014.
                        UtLogHandler.Instance().HandleError(new UtException(String.Format(@"A grab failure occurred. See the method ImageProvider::Grab for more information. 
                                                            The error code is {0:X08}.", grabResult.ErrorCode)));
                    }
                }
                // On the normal exit path CleanUpGrab runs here, and the stopped event follows
                // after the try.
                this.CleanUpGrab();
            }
            catch (Exception exc)
            {
                // The run flag is cleared so that StartCapture or Capture can start a new grab
                // after a failure.
                m_GrabThreadRun = false;

                // The GenApi message is read before CleanUpGrab makes more pylon calls; errors in
                // that cleanup are swallowed so the stopped and error events still fire.
                String errorMsg = GetLastErrorMessage();
                try
                {
                    this.CleanUpGrab();
                }
                catch
                {
                }
                OnGrabbingStoppedEvent();
                // A removed camera has already been reported by RemovalCallBackHandle, so the grab
                // error is raised only when m_Removed is false.
                if (m_Removed == false)
                {
                    OnGrabErrorEvent(exc, errorMsg);
                }
                return;
            }
            OnGrabbingStoppedEvent();
        }

        /// <summary>
        /// Opens the camera with control and stream access, registers the removal callback, applies
        /// fixed settings, opens stream grabber 0 and caches its wait object and the node map. Any
        /// exception is logged, the partly opened device is closed and false is returned; the
        /// opened event fires only on success.
        /// </summary>
        private Boolean PylonOpen(PYLON_DEVICE_HANDLE device)
        {
            Boolean result = false;
            try
            {
                m_hDevice = device;

                Pylon.DeviceOpen(m_hDevice, Pylon.cPylonAccessModeControl | Pylon.cPylonAccessModeStream);

                m_hRemovalCallback = Pylon.DeviceRegisterRemovalCallback(m_hDevice, m_CallbackHandler);

                // Each setting is guarded by an availability or writability check, so a camera
                // without that feature skips the call instead of throwing.
                if (Pylon.DeviceFeatureIsWritable(m_hDevice, "GevSCPSPacketSize"))
                {
                    Pylon.DeviceSetIntegerFeature(m_hDevice, "GevSCPSPacketSize", 8192);
                }

                if (Pylon.DeviceFeatureIsWritable(m_hDevice, "ChunkModeActive"))
                {
                    Pylon.DeviceSetBooleanFeature(m_hDevice, "ChunkModeActive", false);
                }

                // Each trigger selector present is selected in turn and its TriggerMode set to
                // Off, so none of the three start, burst or frame triggers stays enabled.
                if (Pylon.DeviceFeatureIsAvailable(m_hDevice, "EnumEntry_TriggerSelector_AcquisitionStart"))
                {
                    Pylon.DeviceFeatureFromString(m_hDevice, "TriggerSelector", "AcquisitionStart");
                    Pylon.DeviceFeatureFromString(m_hDevice, "TriggerMode", "Off");
                }

                if (Pylon.DeviceFeatureIsAvailable(m_hDevice, "EnumEntry_TriggerSelector_FrameBurstStart"))
                {
                    Pylon.DeviceFeatureFromString(m_hDevice, "TriggerSelector", "FrameBurstStart");
                    Pylon.DeviceFeatureFromString(m_hDevice, "TriggerMode", "Off");
                }

                if (Pylon.DeviceFeatureIsAvailable(m_hDevice, "EnumEntry_TriggerSelector_FrameStart"))
                {
                    Pylon.DeviceFeatureFromString(m_hDevice, "TriggerSelector", "FrameStart");
                    Pylon.DeviceFeatureFromString(m_hDevice, "TriggerMode", "Off");
                }

                // A device with no stream channel is logged, but the open goes on and
                // DeviceGetStreamGrabber below is left to fail.
                if (Pylon.DeviceGetNumStreamGrabberChannels(m_hDevice) < 1)
                {
                    UtLogHandler.Instance().HandleError(new UtException("The transport layer doesn't support image streams."));
                }

                m_hGrabber = Pylon.DeviceGetStreamGrabber(m_hDevice, 0);
                Pylon.StreamGrabberOpen(m_hGrabber);

                // Execute waits on this object for each grab result.
                m_hWait = Pylon.StreamGrabberGetWaitObject(m_hGrabber);

                // SetGain and SetExposureTime read nodes from this cached map.
                m_hNodeMap = Pylon.DeviceGetNodeMap(m_hDevice);
                result = true;
            }
            catch
            {
                UpdateLastError();
                try { this.PylonClose(); }
                catch { }
            }

            if (result)
            {
                this.OnDeviceOpenedEvent();
            }
            return result;
        }

        /// <summary>
        /// Raises the closing event, closes the stream grabber, deregisters the removal callback,
        /// closes and destroys the device, then raises the closed event. Each step has its own try
        /// so a failure does not skip the rest; the last exception is logged only after the closed
        /// event.
        /// </summary>
        private void PylonClose()
        {
            this.OnDeviceClosingEvent();

            Exception lastException = null;
            // m_Removed is reset so a later open of the same instance starts without the removed
            // state.
            m_Removed = false;
            if (m_hGrabber.IsValid)
            {
                try
                {
                    Pylon.StreamGrabberClose(m_hGrabber);
                }
                catch (Exception exc)
                {
                    lastException = exc;
                    this.UpdateLastError();
                }
            }

            if (m_hDevice.IsValid)
            {
                try
                {
                    if (m_hRemovalCallback.IsValid)
                    {
                        Pylon.DeviceDeregisterRemovalCallback(m_hDevice, m_hRemovalCallback);
                    }
                }
                catch (Exception exc)
                {
                    lastException = exc;
                    this.UpdateLastError();
                }
                try
                {
                    if (Pylon.DeviceIsOpen(m_hDevice))
                    {
                        Pylon.DeviceClose(m_hDevice);
                    }
                }
                catch (Exception exc)
                {
                    lastException = exc;
                    this.UpdateLastError();
                }
                try
                {
                    Pylon.DestroyDevice(m_hDevice);
                }
                catch (Exception exc)
                {
                    lastException = exc;
                    this.UpdateLastError();
                }
            }

            // The handles are marked invalid even when a step failed, so IsValid checks in
            // SetGain, SetExposureTime and a second PylonClose skip them.
            m_hGrabber.SetInvalid();
            m_hRemovalCallback.SetInvalid();
            m_hDevice.SetInvalid();

            this.OnDeviceClosedEvent();

            if (lastException != null)
            {
                UtLogHandler.Instance().HandleError(new UtException(lastException.GetBaseException().ToString()));
            }
        }

        /// <summary>
        /// Runs on the grab thread before the loop. It empties the frame queue, sets the
        /// acquisition mode, replaces the grab buffers with m_NumberOfBuffersUsed new ones sized
        /// from PayloadSize, queues all of them and starts acquisition.
        /// </summary>
        private void SetupGrab()
        {
            Object lockObject = null;
            {
                Boolean lockTaken = false;
                try
                {
                    Monitor.Enter(lockObject = m_LockObject, ref lockTaken);
                    m_GrabbedBuffers.Clear();
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(lockObject);
                }
            }
            if (m_GrabOnce)
            {
                Pylon.DeviceFeatureFromString(m_hDevice, "AcquisitionMode", "SingleFrame");
            }
            else
            {
                Pylon.DeviceFeatureFromString(m_hDevice, "AcquisitionMode", "Continuous");
            }

            // Buffers left from an earlier grab are deregistered and disposed before new ones are
            // made; after a normal CleanUpGrab this dictionary is already empty.
            foreach (KeyValuePair<PYLON_STREAMBUFFER_HANDLE, PylonBuffer<Byte>> pair in m_Buffers)
            {
                Pylon.StreamGrabberDeregisterBuffer(m_hGrabber, pair.Key);

                pair.Value.Dispose();
            }
            m_Buffers.Clear();

            // The checked cast throws OverflowException for a payload size outside UInt32, which
            // Execute's catch reports as a grab error.
            UInt32 bufferSize = checked((UInt32)Pylon.DeviceGetIntegerFeature(m_hDevice, "PayloadSize"));

            // The buffer count and size limits are set before PrepareGrab, and the buffers are
            // registered after it.
            Pylon.StreamGrabberSetMaxNumBuffer(m_hGrabber, m_NumberOfBuffersUsed);
            Pylon.StreamGrabberSetMaxBufferSize(m_hGrabber, bufferSize);
            Pylon.StreamGrabberPrepareGrab(m_hGrabber);
            for (UInt32 i = 0; i < m_NumberOfBuffersUsed; i++)
            {
                PylonBuffer<Byte> buffer = new PylonBuffer<Byte>(bufferSize, true);
                PYLON_STREAMBUFFER_HANDLE bufferHandle;
                bufferHandle = Pylon.StreamGrabberRegisterBuffer<Byte>(m_hGrabber, ref buffer);

                m_Buffers.Add(bufferHandle, buffer);
            }
            foreach (KeyValuePair<PYLON_STREAMBUFFER_HANDLE, PylonBuffer<Byte>> pair in m_Buffers)
            {
                Pylon.StreamGrabberQueueBuffer(m_hGrabber, pair.Key, 0);
            }
            // The handle is only marked invalid, not destroyed here; CleanUpGrab destroys a live
            // converter, and the invalid handle makes EnqueueTakenImage build a fresh converter
            // for this grab.
            this.m_hConverter.SetInvalid();

            Pylon.DeviceExecuteCommandFeature(m_hDevice, "AcquisitionStart");
        }

        /// <summary>
        /// Turns one grab result into a queue entry. Mono8 and RGBA8packed frames wrap the grab
        /// buffer directly, with the colour flag set only for RGBA8packed. Other formats pass
        /// through the converter into a converted buffer kept per grab buffer handle. Any exception
        /// is logged and the frame is not queued.
        /// </summary>
        private void EnqueueTakenImage(PylonGrabResult_t grabResult)
        {
            PylonBuffer<Byte> buffer;
            PylonGrabResult item;
            Boolean convertedBufferFound;
            // An unknown handle is logged, but the code goes on; the failure that follows is
            // caught below and the frame is dropped.
            if (!m_Buffers.TryGetValue(grabResult.hBuffer, out buffer))
            {
                UtLogHandler.Instance().HandleError(new UtException("Failed to find the buffer associated with the handle returned in grab result."));
            }

            item = new PylonGrabResult();
            item.Handle = grabResult.hBuffer;
            // The bitmaps of SnapToFile and GetBitmap take the size of the frame.
            m_Width = grabResult.SizeX;
            m_Height = grabResult.SizeY;
            {
                Object lockObject = null;
                try
                {
                    if ((grabResult.PixelType != EPylonPixelType.PixelType_Mono8)
                        && (grabResult.PixelType != EPylonPixelType.PixelType_RGBA8packed))
                    {
                        // The converter and its output buffers are created once per grab, on the
                        // first frame that needs conversion, and the output format is fixed from
                        // that frame's pixel type.
                        if (!m_hConverter.IsValid)
                        {
                            m_ConvertedBuffers = new Dictionary<PYLON_STREAMBUFFER_HANDLE, PylonBuffer<byte>>();
                            m_hConverter = Pylon.ImageFormatConverterCreate();
                            // Colour output is BGRA8packed and mono output is Mono8; a Bayer type
                            // counts as colour even where IsMono reports it as mono.
                            m_ConverterOutputFormatIsColor = (!Pylon.IsMono(grabResult.PixelType) || Pylon.IsBayer(grabResult.PixelType));
                        }

                        PylonBuffer<Byte> convertedBuffer = null;
                        // A handle's converted buffer is reused each time that grab buffer
                        // returns. On first use it starts null and is passed by ref, so the
                        // converter can supply one, and it is then stored.
                        convertedBufferFound = m_ConvertedBuffers.TryGetValue(grabResult.hBuffer, out convertedBuffer);
                        Pylon.ImageFormatConverterSetOutputPixelFormat(m_hConverter, m_ConverterOutputFormatIsColor ?
                                EPylonPixelType.PixelType_BGRA8packed : EPylonPixelType.PixelType_Mono8);
                        Pylon.ImageFormatConverterConvert<Byte>(m_hConverter, ref convertedBuffer, buffer, grabResult.PixelType,
                                        (UInt32)grabResult.SizeX, (UInt32)grabResult.SizeY,
                                        (UInt32)grabResult.PaddingX, EPylonImageOrientation.ImageOrientation_TopDown);

                        if (!convertedBufferFound)
                        {
                            m_ConvertedBuffers.Add(grabResult.hBuffer, convertedBuffer);
                        }
                        item.ImageData = new PylonImage(grabResult.SizeX, grabResult.SizeY, convertedBuffer.Array, m_ConverterOutputFormatIsColor);
                    }
                    else
                    {
                        item.ImageData = new PylonImage(grabResult.SizeX, grabResult.SizeY, buffer.Array,
                                        grabResult.PixelType == EPylonPixelType.PixelType_RGBA8packed);
                    }
                    Boolean lockTaken = false;
                    try
                    {
                        Monitor.Enter(lockObject = m_LockObject, ref lockTaken);
                        m_GrabbedBuffers.Add(item);
                    }
                    finally
                    {
                        if (lockTaken) Monitor.Exit(lockObject);
                    }
                }
                catch
                {
                    this.UpdateLastError();
                }
            }
        }

        /// <summary>
        /// Removes the oldest queued frame and, while grabbing, requeues its buffer with the stream
        /// grabber; after a stop the entry is only dropped. Returns false when the queue is empty.
        /// </summary>
        private Boolean ReleaseImage()
        {
            Boolean lockTaken = false;
            Object lockObject = null;
            try
            {
                Monitor.Enter(lockObject = m_LockObject, ref lockTaken);
                if (m_GrabbedBuffers.Count > 0)
                {
                    if (m_GrabThreadRun)
                    {
                        Pylon.StreamGrabberQueueBuffer(m_hGrabber, m_GrabbedBuffers[0].Handle, 0);
                    }
                    m_GrabbedBuffers.RemoveAt(0);
                    return true;
                }
            }
            finally
            {
                if (lockTaken) Monitor.Exit(lockObject);
            }
            return false;
        }

        /// <summary>
        /// Stops acquisition, destroys the converter and its output buffers, cancels the grab and
        /// drains the results still pending. It then deregisters and disposes every grab buffer and
        /// finishes the grab, so SetupGrab can start again from empty.
        /// </summary>
        private void CleanUpGrab()
        {
            Pylon.DeviceExecuteCommandFeature(m_hDevice, "AcquisitionStop");

            if (this.m_hConverter.IsValid)
            {
                Pylon.ImageFormatConverterDestroy(m_hConverter);
                m_hConverter.SetInvalid();

                foreach (KeyValuePair<PYLON_STREAMBUFFER_HANDLE, PylonBuffer<Byte>> pair in m_ConvertedBuffers)
                {
                    pair.Value.Dispose();
                }
                m_ConvertedBuffers = null;
            }
            Pylon.StreamGrabberCancelGrab(m_hGrabber);

            PylonGrabResult_t result;
            // Cancelled buffers come back as results; the drain retrieves all of them before the
            // buffers are deregistered.
            while (Pylon.StreamGrabberRetrieveResult(m_hGrabber, out result)) { }

            foreach (KeyValuePair<PYLON_STREAMBUFFER_HANDLE, PylonBuffer<Byte>> pair in m_Buffers)
            {
                Pylon.StreamGrabberDeregisterBuffer(m_hGrabber, pair.Key);
            }
            foreach (KeyValuePair<PYLON_STREAMBUFFER_HANDLE, PylonBuffer<Byte>> pair in m_Buffers)
            {
                Array.Clear(pair.Value.Array, 0, pair.Value.Array.Length);
                pair.Value.Dispose();
            }
            m_Buffers.Clear();
            Pylon.StreamGrabberFinishGrab(m_hGrabber);
        }

        #endregion

        #endregion

        #region Private Field

        /// <summary>
        /// Valid only from the first frame that needs conversion until CleanUpGrab or the next
        /// SetupGrab.
        /// </summary>
        private PYLON_IMAGE_FORMAT_CONVERTER_HANDLE m_hConverter;
        /// <summary>
        /// Converter output buffers keyed by the grab buffer handle they were converted from;
        /// created with the converter and set to null by CleanUpGrab.
        /// </summary>
        private Dictionary<PYLON_STREAMBUFFER_HANDLE, PylonBuffer<Byte>> m_ConvertedBuffers;
        private PYLON_DEVICE_HANDLE m_hDevice;
        private PYLON_STREAMGRABBER_HANDLE m_hGrabber;
        private PYLON_DEVICECALLBACK_HANDLE m_hRemovalCallback;
        private PYLON_WAITOBJECT_HANDLE m_hWait;
        private System.Threading.Thread m_GrabThread;

        /// <summary>
        /// Guards m_GrabbedBuffers across the grab thread and callers; every access goes through
        /// Monitor.Enter with lockTaken. Dispose sets it to null.
        /// </summary>
        private Object m_LockObject;
        /// <summary>
        /// Grab buffers owned by this instance, keyed by the handle pylon returned at registration;
        /// EnqueueTakenImage maps each grab result back through this key.
        /// </summary>
        private Dictionary<PYLON_STREAMBUFFER_HANDLE, PylonBuffer<Byte>> m_Buffers;
        /// <summary>
        /// Queue of grabbed frames, with the oldest at index 0; readers take from the front and
        /// ReleaseImage removes from it.
        /// </summary>
        private List<PylonGrabResult> m_GrabbedBuffers;
        private DeviceCallbackHandler m_CallbackHandler;

        private UInt32 m_DeviceIndex;
        private List<PylonDeviceEnumerator.Device> m_DeviceList;
        private NODEMAP_HANDLE m_hNodeMap;

        private Boolean m_Open = false;
        private Boolean m_GrabOnce = false;
        private Boolean m_Removed = false;

        private Boolean m_ConverterOutputFormatIsColor = false;
        /// <summary>
        /// Initial value only; StartCapture and Capture set it to 10 or 1 before each grab.
        /// </summary>
        private UInt32 m_NumberOfBuffersUsed = 5;
        /// <summary>
        /// Cleared by StopCapture, Dispose, RemovalCallBackHandle and Execute itself; Execute stops
        /// looping once it is false.
        /// </summary>
        private Boolean m_GrabThreadRun = false;
        private String m_LastError = "";

        private PylonSetupForm m_SetupForm;

        /// <summary>
        /// 32bpp staging bitmap reused across reads while the frame size is unchanged; exposed
        /// through Image32.
        /// </summary>
        private Bitmap m_Bitmap32;
        /// <summary>
        /// 24bpp output bitmap; GetBitmap returns it and Image24 exposes the same object.
        /// </summary>
        private Bitmap m_Bitmap24;

        #endregion

        #region Public Method

        /// <summary>
        /// Cameras enumerated at construction; DeviceIndex refers into this list after Initiate.
        /// </summary>
        public System.Collections.Generic.List<PylonDeviceEnumerator.Device> DeviceList { get { return m_DeviceList; } }

        public UInt32 DeviceIndex { get { return m_DeviceIndex; } }

        public NODEMAP_HANDLE NodeMap { get { return m_hNodeMap; } }

        public Bitmap Image32 { get { return m_Bitmap32; } }

        public Bitmap Image24 { get { return m_Bitmap24; } }

        #endregion

        #region Delegate

        /// <summary>
        /// Each event holds one handler: the setters below replace any earlier one, and a null
        /// handler is skipped when the event is raised.
        /// </summary>
        public delegate void DelegateOnDeviceOpened();
        public delegate void DelegateOnDeviceClosing();
        public delegate void DelegateOnDeviceClosed();
        public delegate void DelegateOnGrabbingStarted();
        public delegate void DelegateOnGrabbingStopped();
        public delegate void DelegateOnGrabError(Exception grabException, String additionalErrorMessage);
        public delegate void DelegateOnDeviceRemoved();

        #endregion

        #region Delegate Field

        private DelegateOnDeviceOpened m_DelegateOnDeviceOpened;
        private DelegateOnDeviceClosing m_DelegateOnDeviceClosing;
        private DelegateOnDeviceClosed m_DelegateOnDeviceClosed;
        private DelegateOnGrabbingStarted m_DelegateOnGrabbingStarted;
        private DelegateOnGrabbingStopped m_DelegateOnGrabbingStopped;
        private DelegateOnGrabError m_DelegateOnGrabError;
        private DelegateOnDeviceRemoved m_DelegateOnDeviceRemoved;

        #endregion

        #region Delegate Property
        /// <summary>
        /// Setter only; assigning replaces the previous handler, and null turns the notification
        /// off.
        /// </summary>
        public DelegateOnDeviceOpened OnDeviceOpened
        {
            set { m_DelegateOnDeviceOpened = value; }
        }

        public DelegateOnDeviceClosing OnDeviceClosing
        {
            set { m_DelegateOnDeviceClosing = value; }
        }

        public DelegateOnDeviceClosed OnDeviceClosed
        {
            set { m_DelegateOnDeviceClosed = value; }
        }

        public DelegateOnGrabbingStarted OnGrabbingStarted
        {
            set { m_DelegateOnGrabbingStarted = value; }
        }

        public DelegateOnGrabbingStopped OnGrabbingStopped
        {
            set { m_DelegateOnGrabbingStopped = value; }
        }

        public DelegateOnGrabError OnGrabError
        {
            set { m_DelegateOnGrabError = value; }
        }

        public DelegateOnDeviceRemoved OnDeviceRemoved
        {
            set { m_DelegateOnDeviceRemoved = value; }
        }
        #endregion
    }
}
