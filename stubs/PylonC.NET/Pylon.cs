// Stand-in for Basler's pylon C .NET API (PylonC.NET), written for machines without the pylon
// runtime; it emulates cameras. This file: the Pylon calls (runtime, devices, stream grabber,
// image format converter). PYLON_CAMEMU=N gives N emulated cameras.
using System;
using System.Collections.Generic;
using System.Threading;

namespace PylonC.NET
{
    public static class Pylon
    {
        public const int cPylonAccessModeControl = 0x1;
        public const int cPylonAccessModeStream = 0x2;

        #region Runtime and enumeration

        public static void Initialize()
        {
            lock (Emu.Sync) Emu.InitCount++;
        }

        public static void Terminate()
        {
            Emu.Call(() => { if (--Emu.InitCount == 0) Emu.Devices.Clear(); });
        }

        /// <summary>Lists PYLON_CAMEMU emulated cameras, read anew at each call.</summary>
        public static uint EnumerateDevices()
        {
            return Emu.Call(() =>
            {
                int count;
                Int32.TryParse(Environment.GetEnvironmentVariable("PYLON_CAMEMU"), out count);
                Emu.Devices = new List<DeviceInfo>();
                for (int i = 0; i < count; i++) Emu.Devices.Add(new DeviceInfo(i));
                return (uint)Emu.Devices.Count;
            });
        }

        public static PYLON_DEVICE_INFO_HANDLE GetDeviceInfoHandle(uint index)
        {
            return Emu.Call(() => Emu.Make<PYLON_DEVICE_INFO_HANDLE>(Enumerated(index)));
        }

        public static uint DeviceInfoGetNumProperties(PYLON_DEVICE_INFO_HANDLE hDi)
        {
            return Emu.Call(() => (uint)Emu.Get<DeviceInfo>(hDi).Properties.Count);
        }

        public static string DeviceInfoGetPropertyName(PYLON_DEVICE_INFO_HANDLE hDi, uint index)
        {
            return Emu.Call(() => Property(hDi, index).Key);
        }

        public static string DeviceInfoGetPropertyValueByIndex(PYLON_DEVICE_INFO_HANDLE hDi, uint index)
        {
            return Emu.Call(() => Property(hDi, index).Value);
        }

        public static string DeviceInfoGetPropertyValueByName(PYLON_DEVICE_INFO_HANDLE hDi, string name)
        {
            return Emu.Call(() =>
            {
                foreach (KeyValuePair<string, string> property in Emu.Get<DeviceInfo>(hDi).Properties)
                {
                    if (property.Key == name) return property.Value;
                }
                Emu.Fail("No device info property '" + name + "'.", "The device info has no property of that name.");
                return null;
            });
        }

        private static DeviceInfo Enumerated(uint index)
        {
            if (index >= Emu.Devices.Count) Emu.Fail("Device index " + index + " is out of range.", "The last enumeration found " + Emu.Devices.Count + " devices.");
            return Emu.Devices[(int)index];
        }

        private static KeyValuePair<string, string> Property(PYLON_DEVICE_INFO_HANDLE hDi, uint index)
        {
            List<KeyValuePair<string, string>> properties = Emu.Get<DeviceInfo>(hDi).Properties;
            if (index >= properties.Count) Emu.Fail("Property index " + index + " is out of range.", "The device info has " + properties.Count + " properties.");
            return properties[(int)index];
        }

        #endregion

        #region Devices

        public static PYLON_DEVICE_HANDLE CreateDeviceByIndex(uint index)
        {
            return Emu.Call(() => Emu.Make<PYLON_DEVICE_HANDLE>(new Camera(Enumerated(index))));
        }

        public static void DestroyDevice(PYLON_DEVICE_HANDLE hDev)
        {
            Emu.Call(() => { Camera cam = Device(hDev); if (cam.IsOpen) CloseCamera(cam); cam.Destroyed = true; });
        }

        public static void DeviceOpen(PYLON_DEVICE_HANDLE hDev, int accessMode)
        {
            // The accessMode argument is ignored in this stub, and every open gives the same full
            // access; the real DeviceOpen opens only the control and stream access the mode flags
            // request.
            Emu.Call(() =>
            {
                Camera cam = Device(hDev);
                if (cam.Removed) Emu.Fail("The device has been removed.", "It cannot be opened.");
                if (cam.IsOpen) Emu.Fail("The device is already open.", "Close it first.");
                cam.IsOpen = true;
                cam.FrameCount = 0;
            });
        }

        public static void DeviceClose(PYLON_DEVICE_HANDLE hDev)
        {
            Emu.Call(() => CloseCamera(Device(hDev)));
        }

        public static bool DeviceIsOpen(PYLON_DEVICE_HANDLE hDev)
        {
            return Emu.Call(() => Device(hDev).IsOpen);
        }

        public static PYLON_DEVICECALLBACK_HANDLE DeviceRegisterRemovalCallback(PYLON_DEVICE_HANDLE hDev, DeviceCallbackHandler handler)
        {
            return Emu.Call(() =>
            {
                if (handler == null) Emu.Fail("No callback handler.", "Pass a DeviceCallbackHandler.");
                Device(hDev).RemovalCallbacks.Add(handler);
                return Emu.Make<PYLON_DEVICECALLBACK_HANDLE>(handler);
            });
        }

        public static void DeviceDeregisterRemovalCallback(PYLON_DEVICE_HANDLE hDev, PYLON_DEVICECALLBACK_HANDLE hCallback)
        {
            Emu.Call(() => { Device(hDev).RemovalCallbacks.Remove(Emu.Get<DeviceCallbackHandler>(hCallback)); });
        }

        public static NODEMAP_HANDLE DeviceGetNodeMap(PYLON_DEVICE_HANDLE hDev)
        {
            return Emu.Call(() => Emu.Make<NODEMAP_HANDLE>(OpenDevice(hDev)));
        }

        public static uint DeviceGetNumStreamGrabberChannels(PYLON_DEVICE_HANDLE hDev)
        {
            // This stub gives one channel for every device once the device is open; the real call
            // asks the device how many stream grabber channels it offers.
            return Emu.Call(() => { OpenDevice(hDev); return 1u; });
        }

        public static PYLON_STREAMGRABBER_HANDLE DeviceGetStreamGrabber(PYLON_DEVICE_HANDLE hDev, uint index)
        {
            return Emu.Call(() =>
            {
                Camera cam = OpenDevice(hDev);
                if (index != 0) Emu.Fail("Stream grabber channel " + index + " does not exist.", "The camera has one channel.");
                return Emu.Make<PYLON_STREAMGRABBER_HANDLE>(cam.Grabber);
            });
        }

        public static void DeviceFeatureFromString(PYLON_DEVICE_HANDLE hDev, string name, string value)
        {
            Emu.Call(() => OpenDevice(hDev).Feature(name).FromText(value));
        }

        public static bool DeviceFeatureIsAvailable(PYLON_DEVICE_HANDLE hDev, string name)
        {
            return Emu.Call(() => { Camera cam = OpenDevice(hDev); return cam.Nodes.ContainsKey(name) && cam.Nodes[name].IsAvailable; });
        }

        public static bool DeviceFeatureIsWritable(PYLON_DEVICE_HANDLE hDev, string name)
        {
            return Emu.Call(() => { Camera cam = OpenDevice(hDev); return cam.Nodes.ContainsKey(name) && cam.Nodes[name].IsWritable; });
        }

        public static long DeviceGetIntegerFeature(PYLON_DEVICE_HANDLE hDev, string name)
        {
            return Emu.Call(() => { Node node = OpenDevice(hDev).Feature(name); node.Expect(EGenApiNodeType.IntegerNode); return (long)node.Read(); });
        }

        public static void DeviceSetIntegerFeature(PYLON_DEVICE_HANDLE hDev, string name, long value)
        {
            Emu.Call(() => { Node node = OpenDevice(hDev).Feature(name); node.Expect(EGenApiNodeType.IntegerNode); node.Write(value); });
        }

        public static void DeviceSetBooleanFeature(PYLON_DEVICE_HANDLE hDev, string name, bool value)
        {
            Emu.Call(() => { Node node = OpenDevice(hDev).Feature(name); node.Expect(EGenApiNodeType.BooleanNode); node.Write(value); });
        }

        public static void DeviceExecuteCommandFeature(PYLON_DEVICE_HANDLE hDev, string name)
        {
            Emu.Call(() => GenApi.Execute(OpenDevice(hDev).Feature(name)));
        }

        private static Camera Device(PYLON_DEVICE_HANDLE hDev)
        {
            Camera cam = Emu.Get<Camera>(hDev);
            if (cam.Destroyed) Emu.Fail("The device has been destroyed.", "The handle is no longer usable.");
            return cam;
        }

        private static Camera OpenDevice(PYLON_DEVICE_HANDLE hDev)
        {
            Camera cam = Device(hDev);
            cam.CheckUsable();
            return cam;
        }

        private static void CloseCamera(Camera cam)
        {
            if (cam.Grabber.IsOpen) CloseGrabber(cam.Grabber);
            cam.SetAcquiring(false);
            cam.IsOpen = false;
        }

        #endregion

        #region Stream grabber

        public static void StreamGrabberOpen(PYLON_STREAMGRABBER_HANDLE hGrabber)
        {
            Emu.Call(() => { StreamGrabber grabber = Emu.Get<StreamGrabber>(hGrabber); grabber.Cam.CheckUsable(); grabber.IsOpen = true; });
        }

        public static void StreamGrabberClose(PYLON_STREAMGRABBER_HANDLE hGrabber)
        {
            Emu.Call(() => CloseGrabber(Emu.Get<StreamGrabber>(hGrabber)));
        }

        public static PYLON_WAITOBJECT_HANDLE StreamGrabberGetWaitObject(PYLON_STREAMGRABBER_HANDLE hGrabber)
        {
            return Emu.Call(() => Emu.Make<PYLON_WAITOBJECT_HANDLE>(OpenGrabber(hGrabber)));
        }

        public static void StreamGrabberSetMaxNumBuffer(PYLON_STREAMGRABBER_HANDLE hGrabber, uint count)
        {
            Emu.Call(() => { OpenGrabber(hGrabber).MaxNumBuffer = count; });
        }

        public static void StreamGrabberSetMaxBufferSize(PYLON_STREAMGRABBER_HANDLE hGrabber, uint size)
        {
            Emu.Call(() => { OpenGrabber(hGrabber).MaxBufferSize = size; });
        }

        public static void StreamGrabberPrepareGrab(PYLON_STREAMGRABBER_HANDLE hGrabber)
        {
            Emu.Call(() => { OpenGrabber(hGrabber).Prepared = true; });
        }

        public static PYLON_STREAMBUFFER_HANDLE StreamGrabberRegisterBuffer<T>(PYLON_STREAMGRABBER_HANDLE hGrabber, ref PylonBuffer<T> buffer)
        {
            PylonBuffer<T> registered = buffer;
            return Emu.Call(() =>
            {
                StreamGrabber grabber = PreparedGrabber(hGrabber);
                if (grabber.Registered.Count >= grabber.MaxNumBuffer) Emu.Fail("Too many buffers registered.", "MaxNumBuffer is " + grabber.MaxNumBuffer + ".");
                GrabBuffer entry = new GrabBuffer { Buffer = registered };
                grabber.Registered.Add(entry);
                return Emu.Make<PYLON_STREAMBUFFER_HANDLE>(entry);
            });
        }

        public static void StreamGrabberDeregisterBuffer(PYLON_STREAMGRABBER_HANDLE hGrabber, PYLON_STREAMBUFFER_HANDLE hBuffer)
        {
            Emu.Call(() =>
            {
                StreamGrabber grabber = OpenGrabber(hGrabber);
                GrabBuffer entry = Emu.Get<GrabBuffer>(hBuffer);
                if (grabber.Queue.Contains(entry)) Emu.Fail("The buffer is still queued.", "Cancel the grab before deregistering it.");
                grabber.Registered.Remove(entry);
            });
        }

        public static void StreamGrabberQueueBuffer(PYLON_STREAMGRABBER_HANDLE hGrabber, PYLON_STREAMBUFFER_HANDLE hBuffer, int context)
        {
            // The context argument is dropped in this stub; the real grabber hands a queued
            // buffer's context back in the grab result it produces for that buffer.
            Emu.Call(() =>
            {
                StreamGrabber grabber = PreparedGrabber(hGrabber);
                GrabBuffer entry = Emu.Get<GrabBuffer>(hBuffer);
                if (!grabber.Registered.Contains(entry)) Emu.Fail("The buffer is not registered.", "Register it before queueing it.");
                if (!grabber.Queue.Contains(entry)) grabber.Queue.Add(entry);
                Monitor.PulseAll(Emu.Sync);
            });
        }

        /// <summary>Hands back the oldest result, or false when there is none.</summary>
        public static bool StreamGrabberRetrieveResult(PYLON_STREAMGRABBER_HANDLE hGrabber, out PylonGrabResult_t result)
        {
            PylonGrabResult_t oldest = new PylonGrabResult_t();
            bool found = Emu.Call(() =>
            {
                StreamGrabber grabber = OpenGrabber(hGrabber);
                if (grabber.Results.Count == 0) return false;
                oldest = grabber.Results[0];
                grabber.Results.RemoveAt(0);
                return true;
            });
            result = oldest;
            return found;
        }

        public static void StreamGrabberCancelGrab(PYLON_STREAMGRABBER_HANDLE hGrabber)
        {
            Emu.Call(() => OpenGrabber(hGrabber).Cancel());
        }

        public static void StreamGrabberFinishGrab(PYLON_STREAMGRABBER_HANDLE hGrabber)
        {
            Emu.Call(() => OpenGrabber(hGrabber).Finish());
        }

        /// <summary>
        /// True as soon as a result is ready; the camera takes its next frame here when a buffer
        /// is queued and acquisition runs. False once the timeout has passed.
        /// </summary>
        public static bool WaitObjectWait(PYLON_WAITOBJECT_HANDLE hWait, uint timeout)
        {
            // Frames are produced only inside this call in this stub, through TakeFrame, when the
            // grabber is open; a real camera fills queued buffers on its own while acquisition
            // runs, and waiting only blocks until a result is ready.
            return Emu.Call(() =>
            {
                StreamGrabber grabber = Emu.Get<StreamGrabber>(hWait);
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout);
                while (true)
                {
                    if (grabber.Results.Count > 0 || (grabber.IsOpen && grabber.Cam.TakeFrame())) return true;
                    TimeSpan left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) return false;
                    Monitor.Wait(Emu.Sync, left);
                }
            });
        }

        private static StreamGrabber OpenGrabber(PYLON_STREAMGRABBER_HANDLE hGrabber)
        {
            StreamGrabber grabber = Emu.Get<StreamGrabber>(hGrabber);
            grabber.CheckOpen();
            return grabber;
        }

        private static StreamGrabber PreparedGrabber(PYLON_STREAMGRABBER_HANDLE hGrabber)
        {
            StreamGrabber grabber = OpenGrabber(hGrabber);
            if (!grabber.Prepared) Emu.Fail("The grab is not prepared.", "Call StreamGrabberPrepareGrab first.");
            return grabber;
        }

        private static void CloseGrabber(StreamGrabber grabber)
        {
            grabber.Finish();
            grabber.IsOpen = false;
        }

        #endregion

        #region Image format converter

        public static PYLON_IMAGE_FORMAT_CONVERTER_HANDLE ImageFormatConverterCreate()
        {
            return Emu.Call(() => Emu.Make<PYLON_IMAGE_FORMAT_CONVERTER_HANDLE>(new Converter()));
        }

        public static void ImageFormatConverterDestroy(PYLON_IMAGE_FORMAT_CONVERTER_HANDLE hConverter)
        {
            // This stub only looks the handle up, so an unknown handle still fails; the converter
            // is not released and the handle stays usable, while the real call destroys the
            // converter.
            Emu.Call(() => { Emu.Get<Converter>(hConverter); });
        }

        public static void ImageFormatConverterSetOutputPixelFormat(PYLON_IMAGE_FORMAT_CONVERTER_HANDLE hConverter, EPylonPixelType pixelType)
        {
            Emu.Call(() =>
            {
                // Only BGRA8packed and Mono8 are accepted as output in this stub; the real
                // converter also offers other output formats such as RGB8packed and BGR8packed.
                if (pixelType != EPylonPixelType.PixelType_BGRA8packed && pixelType != EPylonPixelType.PixelType_Mono8)
                {
                    Emu.Fail("Output pixel type " + pixelType + " is not supported.", "Use BGRA8packed or Mono8.");
                }
                Emu.Get<Converter>(hConverter).Output = pixelType;
            });
        }

        /// <summary>
        /// Converts an RGB8packed or BGR8packed image to the output format, allocating the
        /// destination when it is null or too small.
        /// </summary>
        public static void ImageFormatConverterConvert<T>(PYLON_IMAGE_FORMAT_CONVERTER_HANDLE hConverter, ref PylonBuffer<T> destination,
            PylonBuffer<T> source, EPylonPixelType pixelType, uint width, uint height, uint paddingX, EPylonImageOrientation orientation)
        {
            PylonBuffer<T> result = destination;
            Emu.Call(() =>
            {
                Converter converter = Emu.Get<Converter>(hConverter);
                bool bgr = pixelType == EPylonPixelType.PixelType_BGR8packed;
                byte[] src = source == null ? null : source.Array as byte[];
                uint stride = width * 3 + paddingX;
                // Only RGB8packed and BGR8packed input is accepted in this stub; the real
                // converter also takes mono, Bayer and other camera pixel formats.
                if (!bgr && pixelType != EPylonPixelType.PixelType_RGB8packed) Emu.Fail("Input pixel type " + pixelType + " is not supported.", "Use RGB8packed or BGR8packed.");
                if (src == null || src.Length < stride * height) Emu.Fail("The source buffer is too small.", "It must hold " + stride * height + " bytes.");
                bool mono = converter.Output == EPylonPixelType.PixelType_Mono8;
                uint size = width * height * (mono ? 1u : 4u);
                if (result == null || result.Array.Length < size) result = new PylonBuffer<T>(size, true);
                byte[] dst = result.Array as byte[];
                int o = 0;
                for (uint y = 0; y < height; y++)
                {
                    for (uint x = 0; x < width; x++)
                    {
                        uint s = y * stride + x * 3;
                        byte r = src[bgr ? s + 2 : s], g = src[s + 1], b = src[bgr ? s : s + 2];
                        if (mono)
                        {
                            dst[o++] = (byte)((r * 299 + g * 587 + b * 114) / 1000);
                        }
                        else
                        {
                            dst[o++] = b; dst[o++] = g; dst[o++] = r; dst[o++] = 255;
                        }
                    }
                }
            });
            destination = result;
        }

        public static bool IsMono(EPylonPixelType pixelType)
        {
            return pixelType.ToString().StartsWith("PixelType_Mono");
        }

        public static bool IsBayer(EPylonPixelType pixelType)
        {
            return pixelType.ToString().StartsWith("PixelType_Bayer");
        }

        #endregion
    }
}
