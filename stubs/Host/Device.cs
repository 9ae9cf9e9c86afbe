// Stand-in for the host program's framework (DRAVALIN.Device), which loads device plug-ins:
// only the members that the plug-in uses.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Xml;
using System.Xml.Linq;
using DRAVALIN.CommonUtility;

namespace DRAVALIN.Device
{
    public interface UTDeviceCreatorInterface : IDisposable
    {
        UTBaseDevice CreateInstance();
    }

    public enum DISPLAYMODE
    {
        DISPLAYMODE_HANDLE,
        DISPLAYMODE_FORMCTRL
    }

    public abstract class UTBaseDevice : IDisposable
    {
        private Dictionary<string, object> m_Parameters = new Dictionary<string, object>();

        /// <summary>Given by the host.</summary>
        public int ID { get; set; }

        /// <summary>What the device opens; for a camera, its serial number.</summary>
        public string Description { get; set; }

        public abstract void Dispose();
        public abstract Boolean Initiate();
        public abstract Boolean ReInitiate();
        public abstract void Close();
        public abstract iSetupForm GetSetupForm();
        public abstract void ShowDialog();

        /// <summary>Reads ID and Description from the element's attributes; false when one is missing.</summary>
        public virtual Boolean LoadFromElement(XmlElement pXmlElement)
        {
            if (!pXmlElement.HasAttribute("ID") || !pXmlElement.HasAttribute("Description")) return false;
            ID = Int32.Parse(pXmlElement.GetAttribute("ID"));
            Description = pXmlElement.GetAttribute("Description");
            return true;
        }

        public virtual Boolean SaveToElement(XmlElement pXmlElement)
        {
            pXmlElement.SetAttribute("ID", ID.ToString());
            pXmlElement.SetAttribute("Description", Description ?? "");
            return true;
        }

        public virtual Boolean LoadFromElement(XElement pXElement)
        {
            if (pXElement.Attribute("ID") == null || pXElement.Attribute("Description") == null) return false;
            ID = (int)pXElement.Attribute("ID");
            Description = (string)pXElement.Attribute("Description");
            return true;
        }

        public virtual Boolean SaveToElement(XElement pXElement)
        {
            pXElement.SetAttributeValue("ID", ID);
            pXElement.SetAttributeValue("Description", Description ?? "");
            return true;
        }

        /// <summary>Hands back the value last set under the name; false for a name never set.</summary>
        public virtual Boolean GetParameter(string aParameter, ref object aValue)
        {
            return m_Parameters.TryGetValue(aParameter, out aValue);
        }

        public virtual Boolean SetParameter(string aParameter, object aValue)
        {
            m_Parameters[aParameter] = aValue;
            return true;
        }
    }

    public abstract class UTFrameGrabber : UTBaseDevice
    {
        public delegate void DelegateOnDeviceSelected();
        public delegate void DelegateOnImageReady(int aID);
        public delegate void DelegateOnAcquisition(IntPtr aBuffer, UInt64 aSize, Boolean aIsLast);

        protected DISPLAYMODE m_DisplayMode = DISPLAYMODE.DISPLAYMODE_HANDLE;
        protected int m_Width;
        protected int m_Height;
        protected DelegateOnDeviceSelected m_DelegateOnDeviceSelected;
        protected DelegateOnImageReady m_DelegateOnImageReady;
        protected DelegateOnAcquisition m_DelegateOnAcquisition;

        public abstract Boolean StartCapture();
        public abstract Boolean StopCapture();
        public abstract Boolean Capture();
        public abstract Boolean GetBuffer(IntPtr hBuffer, ref UInt64 aBufferSize);
        public abstract Boolean SnapToFile(string aFileName);
        public abstract Boolean SnapToFile(string aFileName, ImageFormat aType);
        public abstract Boolean SnapToFile(string aFileName, ImageFormat aType, int iXSize, int iYSize);
        public abstract Bitmap GetBitmap();
        public abstract void SetVideoDevice(int aIndex);
        public abstract void SetVideoSize(int aIndex);
        public abstract void SetVideoType(int aIndex);
        public abstract void SetDisplayHandle(IntPtr pDisplayHandle);
        public abstract Boolean SetGain(double iValue);
        public abstract Boolean SetExposureTime(double iValue);

        #region Delegate Property

        public DelegateOnDeviceSelected OnDeviceSelected
        {
            set { m_DelegateOnDeviceSelected = value; }
        }

        public DelegateOnImageReady OnImageReady
        {
            set { m_DelegateOnImageReady = value; }
        }

        public DelegateOnAcquisition OnAcquisition
        {
            set { m_DelegateOnAcquisition = value; }
        }

        public DISPLAYMODE DisplayMode
        {
            set { m_DisplayMode = value; }
        }

        #endregion
    }
}
