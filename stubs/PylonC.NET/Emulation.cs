// Stand-in for Basler's pylon C .NET API (PylonC.NET), written for machines without the pylon
// runtime; it emulates cameras. This file: the runtime state, the emulated cameras, their node
// maps and stream grabbers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;

namespace PylonC.NET
{
    /// <summary>
    /// Runtime state. Every call runs under one lock, so the grab thread and the UI thread can
    /// call at once; callbacks run after the lock is released, on the calling thread.
    /// </summary>
    internal static class Emu
    {
        internal static readonly object Sync = new object();
        internal static int InitCount;
        internal static List<DeviceInfo> Devices = new List<DeviceInfo>();

        [ThreadStatic] private static List<Action> s_Pending;
        [ThreadStatic] private static int s_Depth;
        [ThreadStatic] internal static string LastMessage;
        [ThreadStatic] internal static string LastDetail;

        internal static T Call<T>(Func<T> body)
        {
            T result;
            Monitor.Enter(Sync);
            s_Depth++;
            try
            {
                if (InitCount <= 0) Fail("The pylon runtime is not initialized.", "Call Pylon.Initialize first.");
                result = body();
            }
            finally
            {
                s_Depth--;
                Monitor.Exit(Sync);
            }
            if (s_Depth == 0) FirePending();
            return result;
        }

        internal static void Call(Action body)
        {
            Call<bool>(delegate { body(); return true; });
        }

        /// <summary>Keeps a callback to run once the outermost call has released the lock.</summary>
        internal static void Later(Action callback)
        {
            if (s_Pending == null) s_Pending = new List<Action>();
            s_Pending.Add(callback);
        }

        private static void FirePending()
        {
            while (s_Pending != null && s_Pending.Count > 0)
            {
                List<Action> pending = s_Pending;
                s_Pending = null;
                foreach (Action callback in pending) callback();
            }
        }

        /// <summary>Records the error for GenApi.GetLastErrorMessage/Detail and throws it.</summary>
        internal static void Fail(string message, string detail)
        {
            LastMessage = message;
            LastDetail = detail;
            throw new InvalidOperationException(message + " : " + detail);
        }

        internal static T Make<T>(object target) where T : PylonHandle, new()
        {
            T handle = new T();
            handle.Target = target;
            return handle;
        }

        internal static T Get<T>(PylonHandle handle) where T : class
        {
            T target = (handle == null) ? null : handle.Target as T;
            if (target == null) Fail("Invalid handle.", "The handle is null, invalid or of another kind.");
            return target;
        }
    }

    /// <summary>The properties of one emulated camera found by an enumeration.</summary>
    internal sealed class DeviceInfo
    {
        internal readonly List<KeyValuePair<string, string>> Properties = new List<KeyValuePair<string, string>>();
        internal readonly string Serial;

        internal DeviceInfo(int index)
        {
            string serial = Serial = "0815-" + index.ToString("D4");
            Add("FriendlyName", "Basler Emulation (" + serial + ")");
            Add("FullName", "Emulation (" + serial + ")");
            Add("SerialNumber", serial);
            Add("ModelName", "Emulation");
            Add("DeviceClass", "BaslerCamEmu");
        }

        private void Add(string name, string value)
        {
            Properties.Add(new KeyValuePair<string, string>(name, value));
        }
    }

    internal sealed class NodeCallback
    {
        internal Node Node;
        internal NodeCallbackHandler Handler;
    }

    internal sealed class Node
    {
        internal Camera Cam;
        internal string Name;
        internal string DisplayName;
        internal EGenApiNodeType Type;
        /// <summary>A category's features, or an enumeration's entries.</summary>
        internal List<Node> Items = new List<Node>();
        internal long Min, Max, Inc = 1;
        internal double FMin, FMax;
        /// <summary>long, double, bool, or the symbolic name of the current entry.</summary>
        internal object Value;
        internal Func<object> Compute;
        internal Action Command;
        internal bool ReadOnly, LockedWhileGrabbing, Unavailable;
        internal List<Node> Dependents = new List<Node>();
        internal List<NodeCallback> Callbacks = new List<NodeCallback>();

        internal object Current { get { return Compute != null ? Compute() : Value; } }

        internal bool IsAvailable { get { Cam.CheckUsable(); return !Unavailable; } }

        internal bool IsReadable { get { return IsAvailable && Type != EGenApiNodeType.CommandNode; } }

        internal bool IsWritable
        {
            get
            {
                return IsAvailable && !ReadOnly && Type != EGenApiNodeType.Category && Type != EGenApiNodeType.EnumEntry
                    && !(LockedWhileGrabbing && Cam.Acquiring);
            }
        }

        internal void Expect(EGenApiNodeType type)
        {
            if (Type != type) Emu.Fail("Node '" + Name + "' is not of the type " + type + ".", "LogicalErrorException thrown in node '" + Name + "'");
        }

        internal object Read()
        {
            if (!IsReadable) Emu.Fail("Node '" + Name + "' is not readable.", "AccessException thrown in node '" + Name + "' while calling 'GetValue()'");
            return Current;
        }

        internal void Write(object value)
        {
            if (!IsWritable) Emu.Fail("Node '" + Name + "' is not writable.", "AccessException thrown in node '" + Name + "' while calling 'SetValue()'");
            string detail = "OutOfRangeException thrown in node '" + Name + "' while calling 'SetValue()'";
            if (Type == EGenApiNodeType.IntegerNode)
            {
                long v = (long)value;
                if (v < Min || v > Max) Emu.Fail(String.Format("Value {0} must be between {1} and {2}.", v, Min, Max), detail);
                if ((v - Min) % Inc != 0) Emu.Fail(String.Format("Value {0} must be equal to {1} + N * {2}.", v, Min, Inc), detail);
            }
            else if (Type == EGenApiNodeType.FloatNode)
            {
                double v = (double)value;
                if (v < FMin || v > FMax) Emu.Fail(String.Format(CultureInfo.InvariantCulture, "Value {0} must be between {1} and {2}.", v, FMin, FMax), detail);
            }
            else if (Type == EGenApiNodeType.EnumerationNode)
            {
                Node entry = Items.Find(e => (string)e.Value == (string)value);
                if (entry == null || entry.Unavailable) Emu.Fail("Entry '" + value + "' is not available.", detail);
            }
            if (!object.Equals(Value, value))
            {
                Value = value;
                Cam.Changed(this);
            }
        }

        internal string ToText()
        {
            object value = Read();
            if (Type == EGenApiNodeType.BooleanNode) return (bool)value ? "1" : "0";
            if (Type == EGenApiNodeType.FloatNode) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            if (Type == EGenApiNodeType.IntegerNode || Type == EGenApiNodeType.EnumerationNode || Type == EGenApiNodeType.EnumEntry) return value.ToString();
            Emu.Fail("Node '" + Name + "' has no value.", "LogicalErrorException thrown in node '" + Name + "' while calling 'ToString()'");
            return null;
        }

        internal void FromText(string text)
        {
            string detail = "InvalidArgumentException thrown in node '" + Name + "' while calling 'FromString()'";
            try
            {
                switch (Type)
                {
                    case EGenApiNodeType.IntegerNode: Write(Int64.Parse(text, CultureInfo.InvariantCulture)); return;
                    case EGenApiNodeType.FloatNode: Write(Double.Parse(text, CultureInfo.InvariantCulture)); return;
                    case EGenApiNodeType.BooleanNode: Write(text == "1" || Boolean.Parse(text == "0" ? "false" : text)); return;
                    case EGenApiNodeType.EnumerationNode: Write(text); return;
                }
            }
            catch (FormatException)
            {
                Emu.Fail("'" + text + "' is not a value of node '" + Name + "'.", detail);
            }
            Emu.Fail("Node '" + Name + "' has no value.", detail);
        }
    }

    /// <summary>
    /// One emulated camera, made by CreateDeviceByIndex from the last enumeration, with its
    /// node map, its stream grabber and its removal callbacks.
    /// </summary>
    internal sealed class Camera
    {
        internal readonly DeviceInfo Info;
        /// <summary>
        /// Only the features built in the constructor exist, so Feature fails for any other name.
        /// The pylon camera emulator offers many more, such as OffsetX and TestImageSelector.
        /// </summary>
        internal readonly Dictionary<string, Node> Nodes = new Dictionary<string, Node>();
        internal readonly StreamGrabber Grabber;
        internal readonly List<DeviceCallbackHandler> RemovalCallbacks = new List<DeviceCallbackHandler>();
        internal bool IsOpen, Removed, Acquiring, Destroyed;
        internal long FrameCount;

        internal Camera(DeviceInfo info)
        {
            Info = info;
            Grabber = new StreamGrabber(this);
            Node width = Int("Width", 16, 1280, 1, 640);
            Node height = Int("Height", 16, 1024, 1, 480);
            Node format = Enum("PixelFormat", "RGB8Packed", "BGR8Packed", "Mono8");
            width.LockedWhileGrabbing = height.LockedWhileGrabbing = format.LockedWhileGrabbing = true;
            Node payload = Int("PayloadSize", 0, 1280 * 1024 * 3, 1, 0);
            payload.ReadOnly = true;
            payload.Compute = () => Integer("Width") * Integer("Height") * (Nodes["PixelFormat"].Value.Equals("Mono8") ? 1 : 3);
            width.Dependents.Add(payload);
            height.Dependents.Add(payload);
            format.Dependents.Add(payload);
            Node frameBurst = Entry(Enum("TriggerSelector", "AcquisitionStart", "FrameStart", "FrameBurstStart"), "FrameBurstStart");
            frameBurst.Unavailable = true;

            Category("Root", "Root",
                Category("ImageFormatControls", "Image Format Controls", format),
                Category("AOI", "Area Of Interest", width, height),
                Category("AnalogControls", "Analog Controls", Int("GainRaw", 0, 500, 1, 100)),
                Category("AcquisitionTrigger", "Acquisition Controls",
                    Enum("AcquisitionMode", "Continuous", "SingleFrame"),
                    Cmd("AcquisitionStart", () => SetAcquiring(true)),
                    Cmd("AcquisitionStop", () => SetAcquiring(false)),
                    Nodes["TriggerSelector"], Enum("TriggerMode", "Off", "On"),
                    Float("ExposureTimeAbs", 100.0, 100000.0, 1000.0)),
                Category("TransportLayer", "Transport Layer", payload, Int("GevSCPSPacketSize", 220, 16404, 4, 1500)),
                Category("ChunkDataStreams", "Chunk Data Streams", Bool("ChunkModeActive", true)),
                Category("DeviceInformation", "Device Information", Cmd("DeviceReset", Reset)));
        }

        #region Node map construction

        /// <summary>Adds a node; its display name is the spaced-out name unless one is given.</summary>
        private Node Add(string name, EGenApiNodeType type, object value, string displayName = null)
        {
            Node node = new Node { Cam = this, Name = name, Type = type, Value = value };
            node.DisplayName = displayName ?? Spaced(name);
            Nodes[name] = node;
            return node;
        }

        private Node Category(string name, string displayName, params Node[] features)
        {
            Node node = Add(name, EGenApiNodeType.Category, null, displayName);
            node.Items.AddRange(features);
            return node;
        }

        private Node Int(string name, long min, long max, long inc, long value)
        {
            Node node = Add(name, EGenApiNodeType.IntegerNode, value);
            node.Min = min; node.Max = max; node.Inc = inc;
            return node;
        }

        private Node Float(string name, double min, double max, double value)
        {
            Node node = Add(name, EGenApiNodeType.FloatNode, value);
            node.FMin = min; node.FMax = max;
            return node;
        }

        private Node Bool(string name, bool value) { return Add(name, EGenApiNodeType.BooleanNode, value); }

        private Node Cmd(string name, Action command)
        {
            Node node = Add(name, EGenApiNodeType.CommandNode, null);
            node.Command = command;
            return node;
        }

        /// <summary>An enumeration whose first entry is its value; each entry is a node too.</summary>
        private Node Enum(string name, params string[] entries)
        {
            Node node = Add(name, EGenApiNodeType.EnumerationNode, entries[0]);
            foreach (string symbolic in entries)
            {
                node.Items.Add(Add("EnumEntry_" + name + "_" + symbolic, EGenApiNodeType.EnumEntry, symbolic,
                    Spaced(symbolic)));
            }
            return node;
        }

        /// <summary>"ExposureTimeAbs" gives "Exposure Time Abs".</summary>
        private static string Spaced(string name)
        {
            return Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", " ");
        }

        private Node Entry(Node enumeration, string symbolic)
        {
            return Nodes["EnumEntry_" + enumeration.Name + "_" + symbolic];
        }

        #endregion

        internal long Integer(string name) { return (long)Nodes[name].Current; }

        internal Node Feature(string name)
        {
            Node node;
            if (!Nodes.TryGetValue(name, out node)) Emu.Fail("Node '" + name + "' does not exist.", "The camera has no feature of that name.");
            return node;
        }

        /// <summary>Features are usable only while the camera is open and still attached.</summary>
        internal void CheckUsable()
        {
            if (Removed) Emu.Fail("The device has been removed.", "The camera " + Info.Serial + " is no longer attached.");
            if (!IsOpen) Emu.Fail("The device is not open.", "Open the device before using its features.");
        }

        /// <summary>Queues the callbacks of the node and of the nodes computed from it.</summary>
        internal void Changed(Node node)
        {
            List<Node> nodes = new List<Node> { node };
            nodes.AddRange(node.Dependents);
            foreach (Node changed in nodes)
            {
                foreach (NodeCallback callback in changed.Callbacks)
                {
                    NodeCallbackHandler handler = callback.Handler;
                    NODE_HANDLE hNode = Emu.Make<NODE_HANDLE>(changed);
                    Emu.Later(() => handler.Fire(hNode));
                }
            }
        }

        internal void SetAcquiring(bool acquiring)
        {
            Acquiring = acquiring;
            Monitor.PulseAll(Emu.Sync);
        }

        /// <summary>DeviceReset: the camera restarts and drops off the bus, as a real one does.</summary>
        private void Reset()
        {
            SetAcquiring(false);
            Removed = true;
            PYLON_DEVICE_HANDLE hDevice = Emu.Make<PYLON_DEVICE_HANDLE>(this);
            foreach (DeviceCallbackHandler handler in RemovalCallbacks)
            {
                DeviceCallbackHandler removed = handler;
                Emu.Later(() => removed.Fire(hDevice));
            }
        }

        /// <summary>
        /// Fills the oldest queued buffer with the test pattern from the current node values:
        /// red (x + n) mod 256, green y mod 256, blue GainRaw x ExposureTimeAbs / 1000 up to 255.
        /// A Mono8 frame holds the red value alone.
        /// </summary>
        internal bool TakeFrame()
        {
            StreamGrabber grabber = Grabber;
            if (!Acquiring || Removed || !grabber.Prepared || grabber.Queue.Count == 0) return false;

            GrabBuffer buffer = grabber.Queue[0];
            grabber.Queue.RemoveAt(0);
            int width = (int)Integer("Width"), height = (int)Integer("Height");
            bool bgr = Nodes["PixelFormat"].Value.Equals("BGR8Packed"), mono = Nodes["PixelFormat"].Value.Equals("Mono8");
            PylonGrabResult_t result = new PylonGrabResult_t();
            result.hBuffer = Emu.Make<PYLON_STREAMBUFFER_HANDLE>(buffer);
            result.PixelType = mono ? EPylonPixelType.PixelType_Mono8 : bgr ? EPylonPixelType.PixelType_BGR8packed : EPylonPixelType.PixelType_RGB8packed;
            result.SizeX = width;
            result.SizeY = height;
            byte[] data = buffer.Bytes;
            if (data == null || data.Length < Integer("PayloadSize"))
            {
                result.Status = EPylonGrabStatus.Failed;
                result.ErrorCode = 0xE1000014;
            }
            else
            {
                // The pixels follow this stub's own pattern. The pylon camera emulator instead
                // fills frames with the test images chosen through its TestImageSelector feature.
                byte blue = (byte)Math.Min(255, (long)(Integer("GainRaw") * (double)Nodes["ExposureTimeAbs"].Value / 1000.0));
                int i = 0;
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        byte red = (byte)((x + FrameCount) % 256);
                        if (mono) { data[i++] = red; continue; }
                        data[i++] = bgr ? blue : red;
                        data[i++] = (byte)(y % 256);
                        data[i++] = bgr ? red : blue;
                    }
                }
                result.Status = EPylonGrabStatus.Grabbed;
            }
            FrameCount++;
            grabber.Results.Add(result);
            if (Nodes["AcquisitionMode"].Value.Equals("SingleFrame")) SetAcquiring(false);
            return true;
        }
    }

    internal sealed class GrabBuffer
    {
        internal object Buffer;

        internal byte[] Bytes { get { PylonBuffer<byte> bytes = Buffer as PylonBuffer<byte>; return bytes == null ? null : bytes.Array; } }
    }

    /// <summary>The camera's one stream channel: registered buffers, the input queue and the results.</summary>
    internal sealed class StreamGrabber
    {
        internal readonly Camera Cam;
        internal bool IsOpen, Prepared;
        internal uint MaxNumBuffer, MaxBufferSize;
        internal readonly List<GrabBuffer> Registered = new List<GrabBuffer>();
        internal readonly List<GrabBuffer> Queue = new List<GrabBuffer>();
        internal readonly List<PylonGrabResult_t> Results = new List<PylonGrabResult_t>();

        internal StreamGrabber(Camera cam) { Cam = cam; }

        internal void CheckOpen()
        {
            if (!IsOpen) Emu.Fail("The stream grabber is not open.", "Open the stream grabber first.");
        }

        /// <summary>Hands every queued buffer back as a canceled result.</summary>
        internal void Cancel()
        {
            foreach (GrabBuffer buffer in Queue)
            {
                PylonGrabResult_t result = new PylonGrabResult_t();
                result.Status = EPylonGrabStatus.Canceled;
                result.hBuffer = Emu.Make<PYLON_STREAMBUFFER_HANDLE>(buffer);
                Results.Add(result);
            }
            Queue.Clear();
            Monitor.PulseAll(Emu.Sync);
        }

        internal void Finish()
        {
            Cancel();
            Results.Clear();
            Registered.Clear();
            Prepared = false;
        }
    }

    internal sealed class Converter
    {
        internal EPylonPixelType Output = EPylonPixelType.PixelType_BGRA8packed;
    }
}
