// Example host: does the host program's part for the camera plug-in. It finds the creator by
// its GUID, makes the camera device, hands in the delegates, runs one verb and always closes
// and disposes the device.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;
using DRAVALIN.Device;

namespace PylonHost
{
    internal static class Program
    {
        /// <summary>
        /// Main picks the plug-in type whose GUID equals this one and that also implements
        /// UTDeviceCreatorInterface. The loading steps below run before the try, so a missing DLL
        /// or no matching type is not turned into a message, and the finally block does not run.
        /// </summary>
        private static readonly Guid CreatorGuid = new Guid("76306A34-84D1-4491-A816-E83BEC9F3ECB");
        private const string Usage = "usage: PylonHost list | snap SERIAL FILE [WIDTH HEIGHT] | live SERIAL FRAMES"
            + " | gain SERIAL GAIN EXPOSURE FILE | setup SERIAL [FILE] | config DEVICE.xml FILE";

        /// <summary>
        /// Set by the grabbing-stopped delegate. Snap resets it before Capture and then waits on
        /// it, so a stop from an earlier verb cannot end the wait early.
        /// </summary>
        private static readonly ManualResetEvent s_Stopped = new ManualResetEvent(false);
        /// <summary>
        /// The running verb puts its frame handler here, and the image-ready delegate calls it.
        /// Outside Snap and Live it is null, so frames are only printed.
        /// </summary>
        private static Action s_ImageReady;
        /// <summary>
        /// The size from the most recent acquisition delegate call. Live sizes its unmanaged copy
        /// from this value.
        /// </summary>
        private static UInt64 s_AcquiredSize;

        /// <summary>
        /// The setup verb shows a modal Windows Forms dialog, and Windows Forms expects a
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            Assembly plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BaslerPylon.dll"));
            Type creatorType = plugin.GetTypes().First(t => t.GUID == CreatorGuid && typeof(UTDeviceCreatorInterface).IsAssignableFrom(t));
            UTDeviceCreatorInterface creator = (UTDeviceCreatorInterface)Activator.CreateInstance(creatorType);
            UTPylon camera = (UTPylon)creator.CreateInstance();
            try
            {
                // The delegates go in before Run, so they are already in place when Initiate opens
                // the device and grabbing starts.
                HandIn(camera);
                // Run returns false when no frame was saved or Live did not see all its frames.
                // The exit code is then 1, the same as for bad arguments.
                return Run(camera, args) ? 0 : 1;
            }
            catch (Exception e) when (e is ArgumentException || e is IOException || e is System.Xml.XmlException)
            {
                // Other exception types propagate, but the finally block still closes and disposes
                // the camera.
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            finally
            {
                // Close runs for every verb, including list and argument errors where Open never
                // ran.
                camera.Close();
                camera.Dispose();
                creator.Dispose();
            }
        }

        private static void HandIn(UTPylon camera)
        {
            camera.OnImageReady = id => { Console.WriteLine("image ready: device " + id); if (s_ImageReady != null) s_ImageReady(); };
            camera.OnAcquisition = (buffer, size, last) => { s_AcquiredSize = size; Console.WriteLine("acquisition: " + size + " bytes"); };
            camera.OnDeviceOpened = () => Console.WriteLine("device opened");
            camera.OnDeviceClosing = () => Console.WriteLine("device closing");
            camera.OnDeviceClosed = () => Console.WriteLine("device closed");
            camera.OnGrabbingStarted = () => Console.WriteLine("grabbing started");
            // This is the only place that releases the wait in Snap.
            camera.OnGrabbingStopped = () => { Console.WriteLine("grabbing stopped"); s_Stopped.Set(); };
            camera.OnGrabError = (e, message) => Console.WriteLine("grab error: " + e.Message);
            camera.OnDeviceRemoved = () => Console.WriteLine("device removed");
        }

        private static bool Run(UTPylon camera, string[] args)
        {
            // With no arguments the empty verb falls to the default case, which throws the usage
            // text.
            switch (args.Length > 0 ? args[0] : "")
            {
                case "list":
                    foreach (PylonDeviceEnumerator.Device device in camera.DeviceList)
                    {
                        Console.WriteLine("{0}: {1} | {2} | {3}", device.Index, device.SerialNum, device.Name, device.FullName);
                        Console.WriteLine("    " + device.Tooltip.Replace("\n", "\n    "));
                    }
                    return true;
                case "snap":
                    // snap accepts 3 arguments (no crop) or 5. For example, "snap 0815-0000 a.png
                    // 320 240" has 5, so crop becomes {320, 240}.
                    Open(camera, Arg(args, 1), args.Length == 3 || args.Length == 5);
                    return Snap(camera, Arg(args, 2), args.Length == 5 ? new[] { Number(args, 3), Number(args, 4) } : null);
                case "live":
                    // The frame count is parsed before Open, so a bad number fails before the
                    // device is opened.
                    int frames = Number(args, 2);
                    Open(camera, Arg(args, 1), args.Length == 3);
                    return Live(camera, frames);
                case "gain":
                    // Real parses with the invariant culture, so "1.5" is read the same in every
                    // locale.
                    double gain = Real(args, 2), exposure = Real(args, 3);
                    Open(camera, Arg(args, 1), args.Length == 5);
                    Console.WriteLine("SetGain({0}): {1}", gain, camera.SetGain(gain));
                    Console.WriteLine("SetExposureTime({0}): {1}", exposure, camera.SetExposureTime(exposure));
                    return Snap(camera, Arg(args, 4), null);
                case "setup":
                    Open(camera, Arg(args, 1), args.Length == 2 || args.Length == 3);
                    Console.WriteLine("setup form closed: " + camera.GetSetupForm().ShowDialog(null));
                    // Without FILE the verb succeeds once the form closes. With FILE the result is
                    // whatever Snap returns.
                    return args.Length < 3 || Snap(camera, args[2], null);
                case "config":
                    // A missing file throws an IOException and bad XML throws an XmlException,
                    // both of which Main reports. The argument count is checked only after the
                    // load.
                    XElement stored = XElement.Load(Arg(args, 1));
                    if (args.Length != 3 || !camera.LoadFromElement(stored)) throw new ArgumentException("bad device element or arguments; " + Usage);
                    // The Description read from the element is the serial that gets opened, so the
                    // element decides which camera is used.
                    Open(camera, camera.Description, true);
                    bool saved = Snap(camera, args[2], null);
                    XElement element = new XElement("Device");
                    camera.SaveToElement(element);
                    Console.WriteLine(element);
                    return saved;
                default:
                    throw new ArgumentException(Usage);
            }
        }

        private static void Open(UTPylon camera, string serial, bool argumentsFit)
        {
            // The count is checked before Description is set, so nothing is opened when the count
            // is wrong.
            if (!argumentsFit) throw new ArgumentException("wrong number of arguments; " + Usage);
            camera.Description = serial;
            if (!camera.Initiate()) throw new ArgumentException("unknown serial number: " + serial);
        }

        /// <summary>Captures one frame and saves it from the image-ready delegate.</summary>
        private static bool Snap(UTPylon camera, string file, int[] crop)
        {
            // .png and .bmp pick a format. Any other extension leaves format null, which uses the
            // one-argument SnapToFile, or Jpeg when cropping.
            string extension = Path.GetExtension(file).ToLowerInvariant();
            ImageFormat format = extension == ".png" ? ImageFormat.Png : extension == ".bmp" ? ImageFormat.Bmp : null;
            bool saved = false;
            // The save runs inside the image-ready delegate on whichever thread raises it. The
            // captured local saved carries the result back.
            s_ImageReady = () =>
            {
                saved = crop != null ? camera.SnapToFile(file, format ?? ImageFormat.Jpeg, crop[0], crop[1])
                    : format != null ? camera.SnapToFile(file, format) : camera.SnapToFile(file);
            };
            s_Stopped.Reset();
            // If Capture fails there is no wait. The 10 s wait result is ignored, and only saved
            // decides success.
            if (camera.Capture()) s_Stopped.WaitOne(10000);
            // Cleared so that later frames do not overwrite the file.
            s_ImageReady = null;
            if (saved)
            {
                Console.WriteLine("wrote {0}: {1} x {2} {3}", file, camera.Image24.Width, camera.Image24.Height, format ?? ImageFormat.Jpeg);
            }
            else
            {
                Console.Error.WriteLine("no frame was saved");
            }
            return saved;
        }

        /// <summary>Grabs continuously and reads each of the first frames through GetBuffer and GetBitmap.</summary>
        private static bool Live(UTPylon camera, int frames)
        {
            int seen = 0;
            ManualResetEvent done = new ManualResetEvent(false);
            s_ImageReady = () =>
            {
                // Grabbing continues until StopCapture, so frames after the requested count are
                // ignored.
                if (seen >= frames) return;
                UInt64 copied = 0;
                // The copy is sized from the last acquisition size. GetBuffer reports in copied
                // how many bytes it wrote, and the memory is freed at once because only that count
                // is printed.
                IntPtr copy = Marshal.AllocHGlobal((IntPtr)(long)s_AcquiredSize);
                camera.GetBuffer(copy, ref copied);
                Marshal.FreeHGlobal(copy);
                Color first = camera.GetBitmap().GetPixel(0, 0);
                Console.WriteLine("frame {0}: GetBuffer copied {1} bytes, first pixel R={2} G={3} B={4}", ++seen, copied, first.R, first.G, first.B);
                if (seen == frames) done.Set();
            };
            bool started = camera.StartCapture();
            // The wait allows 10 s plus 1 s per frame, so 5 frames give 15000 ms. A failed
            // StartCapture skips the wait.
            bool complete = started && done.WaitOne(10000 + 1000 * frames);
            // StopCapture runs even after a timeout, so grabbing never outlives the verb.
            camera.StopCapture();
            s_ImageReady = null;
            return complete;
        }

        private static string Arg(string[] args, int index)
        {
            if (index >= args.Length) throw new ArgumentException("missing argument; " + Usage);
            return args[index];
        }

        private static int Number(string[] args, int index)
        {
            int value;
            // Int32.TryParse here uses the current culture, unlike Real.
            if (!Int32.TryParse(Arg(args, index), out value)) throw new ArgumentException("not a number: " + args[index]);
            return value;
        }

        private static double Real(string[] args, int index)
        {
            double value;
            if (!Double.TryParse(Arg(args, index), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                throw new ArgumentException("not a number: " + args[index]);
            }
            return value;
        }
    }
}
