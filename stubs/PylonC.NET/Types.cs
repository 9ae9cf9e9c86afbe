// Stand-in for Basler's pylon C .NET API (PylonC.NET), written for machines without the pylon
// runtime; it emulates cameras. This file: handles, buffers, grab results, callbacks, enumerations.
using System;

namespace PylonC.NET
{
    /// <summary>
    /// A handle refers to one emulated object. Handles to the same object are equal, so they can
    /// key dictionaries; SetInvalid drops the reference.
    /// </summary>
    public abstract class PylonHandle
    {
        internal object Target;

        public bool IsValid { get { return Target != null; } }

        public void SetInvalid() { Target = null; }

        public override bool Equals(object obj)
        {
            PylonHandle other = obj as PylonHandle;
            return other != null && other.GetType() == GetType() && object.Equals(other.Target, Target);
        }

        public override int GetHashCode() { return Target == null ? 0 : Target.GetHashCode(); }
    }

    public class PYLON_DEVICE_HANDLE : PylonHandle { }
    public class PYLON_DEVICE_INFO_HANDLE : PylonHandle { }
    public class PYLON_STREAMGRABBER_HANDLE : PylonHandle { }
    public class PYLON_STREAMBUFFER_HANDLE : PylonHandle { }
    public class PYLON_WAITOBJECT_HANDLE : PylonHandle { }
    public class PYLON_DEVICECALLBACK_HANDLE : PylonHandle { }
    public class PYLON_IMAGE_FORMAT_CONVERTER_HANDLE : PylonHandle { }
    public class NODEMAP_HANDLE : PylonHandle { }
    public class NODE_HANDLE : PylonHandle { }
    public class NODE_CALLBACK_HANDLE : PylonHandle { }

    /// <summary>
    /// A managed array that the stream grabber fills and the converter writes into.
    /// </summary>
    public class PylonBuffer<T> : IDisposable
    {
        public PylonBuffer(uint size, bool pinned)
        {
            Array = new T[size];
        }

        public T[] Array { get; private set; }

        /// <summary>
        /// A managed array needs no release; the method is here for callers that dispose buffers.
        /// </summary>
        public void Dispose() { }
    }

    public struct PylonGrabResult_t
    {
        public EPylonGrabStatus Status;
        public PYLON_STREAMBUFFER_HANDLE hBuffer;
        public EPylonPixelType PixelType;
        public int SizeX;
        public int SizeY;
        public int PaddingX;
        public uint ErrorCode;
    }

    public class DeviceCallbackHandler
    {
        public delegate void DeviceCallback(PYLON_DEVICE_HANDLE hDevice);
        public event DeviceCallback CallbackEvent;

        internal void Fire(PYLON_DEVICE_HANDLE hDevice)
        {
            DeviceCallback callback = CallbackEvent;
            if (callback != null) callback(hDevice);
        }
    }

    public class NodeCallbackHandler
    {
        public delegate void NodeCallback(NODE_HANDLE hNode);
        public event NodeCallback CallbackEvent;

        internal void Fire(NODE_HANDLE hNode)
        {
            NodeCallback callback = CallbackEvent;
            if (callback != null) callback(hNode);
        }
    }

    public enum EPylonGrabStatus { Idle, Grabbed, Canceled, Failed }

    public enum EPylonPixelType
    {
        PixelType_Mono8,
        PixelType_RGB8packed,
        PixelType_BGR8packed,
        PixelType_RGBA8packed,
        PixelType_BGRA8packed
    }

    public enum EPylonImageOrientation { ImageOrientation_TopDown }

    public enum EGenApiNodeType
    {
        _UndefinedNodeType = -1,
        IntegerNode,
        BooleanNode,
        CommandNode,
        FloatNode,
        EnumerationNode,
        EnumEntry,
        Category
    }

    public enum EGenApiNameSpace { Standard }
}
