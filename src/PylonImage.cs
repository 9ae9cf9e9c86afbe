using System;
using PylonC.NET;

namespace DRAVALIN.Device
{
    /// <summary>
    /// One frame as the plug-in keeps it: Buffer holds BGRA8packed pixels for colour frames and
    /// Mono8 pixels otherwise.
    /// </summary>
    public class PylonImage
    {
        public PylonImage(int aWidth, int aHeight, Byte[] aBuffer, Boolean aColor)
        {
            m_Width = aWidth;
            m_Height = aHeight;
            m_Buffer = aBuffer;
            m_Color = aColor;
        }

        private int m_Width;
        private int m_Height;
        private Byte[] m_Buffer;
        private Boolean m_Color;

        public int Width { get { return m_Width; } }

        public int Height { get { return m_Height; } }

        public Byte[] Buffer { get { return m_Buffer; } }

        public Boolean Color { get { return m_Color; } }
    }

    /// <summary>
    /// A grabbed frame and the stream buffer it came in, which is requeued once the frame is released.
    /// </summary>
    public class PylonGrabResult
    {
        public PYLON_STREAMBUFFER_HANDLE Handle;
        public PylonImage ImageData;
    }
}
