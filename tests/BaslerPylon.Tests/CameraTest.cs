/*
 * Builds cameras the way the host does: it finds the creator type whose GUID matches, asks it for
 * an instance, and records every object and temporary file it makes so that Dispose can clean up
 * after each test. Snap captures one frame and works through the image-ready and grabbing-stopped
 * delegates. The other helpers read pixels back from saved files, walk a form's control tree and
 * raise protected control events by reflection. The assembly attribute makes the tests run one at
 * a time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DRAVALIN.Device;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BaslerPylon.Tests
{
    /// <summary>
    /// Makes devices as the host does, through the creator found by its GUID, and disposes them
    /// and their files after each test.
    /// </summary>
    public abstract class CameraTest : IDisposable
    {
        /// <summary>
        /// Creators are appended and cameras are inserted at the front, so Dispose releases every
        /// camera before any creator. After two Create calls the order is camera2, camera1,
        /// creator1, creator2.
        /// </summary>
        private readonly List<IDisposable> m_Made = new List<IDisposable>();
        /// <summary>
        /// Paths handed out by NewFile, deleted in Dispose; File.Delete does nothing for a path
        /// that was never written.
        /// </summary>
        private readonly List<string> m_Files = new List<string>();

        protected UTPylon Create(int cameras = 2)
        {
            // Set before the creator runs, so that the new device is offered this many emulated
            // cameras; the default of two gives serials 0815-0000 and 0815-0001.
            Environment.SetEnvironmentVariable("PYLON_CAMEMU", cameras.ToString());
            Guid guid = new Guid("76306A34-84D1-4491-A816-E83BEC9F3ECB");
            // Single throws unless exactly one type in the plug-in assembly carries this GUID.
            Type type = typeof(UTPylon).Assembly.GetTypes().Single(t => t.GUID == guid);
            UTDeviceCreatorInterface creator = (UTDeviceCreatorInterface)Activator.CreateInstance(type);
            m_Made.Add(creator);
            UTPylon camera = (UTPylon)creator.CreateInstance();
            m_Made.Insert(0, camera);
            return camera;
        }

        protected UTPylon Open(string serial = "0815-0000")
        {
            UTPylon camera = Create();
            // Initiate opens the emulated camera whose serial equals Description; the assert fails
            // the test when no such camera exists.
            camera.Description = serial;
            Assert.True(camera.Initiate());
            return camera;
        }

        /// <summary>Disposes a device before the test ends; each device is disposed once.</summary>
        protected void Release(UTPylon camera)
        {
            // Removing the camera from the list keeps Dispose from disposing it a second time.
            m_Made.Remove(camera);
            camera.Dispose();
        }

        protected string NewFile(string extension)
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
            m_Files.Add(file);
            return file;
        }

        /// <summary>Captures one frame and calls save from the image-ready delegate, as a host does.</summary>
        protected static void Snap(UTPylon camera, Func<bool> save)
        {
            bool saved = false;
            ManualResetEvent stopped = new ManualResetEvent(false);
            // save runs inside the image-ready delegate, while the frame is still handed over;
            // RuleTests shows that nothing is left once Snap returns.
            camera.OnImageReady = id => saved = save();
            camera.OnGrabbingStopped = () => stopped.Set();
            Assert.True(camera.Capture());
            // Waits up to 5000 ms for the single-frame grab to end, and only then checks saved.
            Assert.True(stopped.WaitOne(5000));
            Assert.True(saved);
        }

        protected string SnapPng(UTPylon camera)
        {
            string file = NewFile(".png");
            Snap(camera, () => camera.SnapToFile(file, System.Drawing.Imaging.ImageFormat.Png));
            return file;
        }

        protected static Color Pixel(string file, int x, int y)
        {
            // The using block releases the bitmap and its hold on the file, which Dispose deletes
            // later.
            using (Bitmap bitmap = new Bitmap(file)) return bitmap.GetPixel(x, y);
        }

        protected static IEnumerable<Control> All(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                // The recursion yields depth-first, each parent before its children, down every
                // level.
                foreach (Control grandChild in All(child)) yield return grandChild;
            }
        }

        /// <summary>Raises a control's event the way user input does, through its protected On... method.</summary>
        protected static void Raise(Control control, string method, EventArgs e)
        {
            // GetMethod finds the protected method on Control by name alone. Invoke calls it
            // virtually, so any override in the control's class runs too.
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { e });
        }

        public void Dispose()
        {
            // xUnit calls this after every test, because each test gets a new instance of the
            // class.
            foreach (IDisposable made in m_Made) made.Dispose();
            foreach (string file in m_Files) File.Delete(file);
        }
    }
}
