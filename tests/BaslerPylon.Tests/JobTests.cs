/*
 * Drives each job the camera plug-in offers its host against emulated cameras: creation, listing,
 * opening by serial, single and live grabs, gain and exposure limits, the setup form, device
 * removal and saved settings. Each test builds its camera through the CameraTest helpers and sets
 * delegates to collect events or frames. It then checks the camera's nodes through GenApi or reads
 * the saved images. In the emulated image, red is (x + n) % 256 for frame n and green is y % 256.
 * Blue is GainRaw × ExposureTimeAbs / 1000, which gives 100 at the settings the camera opens with.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using DRAVALIN.Device;
using PylonC.NET;
using Xunit;

namespace BaslerPylon.Tests
{
    /// <summary>One test for each job that the plug-in offers its host.</summary>
    public class JobTests : CameraTest
    {
        [Fact]
        public void CreatorGivesNewSeparateCameras()
        {
            // The creator runs twice, and setting Description on one camera leaves the other's
            // unset.
            UTPylon first = Create(), second = Create();
            Assert.NotSame(first, second);
            first.Description = "0815-0001";
            Assert.Null(second.Description);
        }

        [Fact]
        public void ListsEmulatedCameras()
        {
            List<PylonDeviceEnumerator.Device> devices = Create(2).DeviceList;
            // With two emulated cameras the serials follow their index order.
            Assert.Equal(new[] { "0815-0000", "0815-0001" }, devices.Select(d => d.SerialNum));
            PylonDeviceEnumerator.Device second = devices[1];
            Assert.Equal(1u, second.Index);
            Assert.Equal("Basler Emulation (0815-0001)", second.Name);
            Assert.Equal("Emulation (0815-0001)", second.FullName);
            // Each tooltip line is a "Name: value" pair, with the friendly name first.
            string[] lines = second.Tooltip.Split('\n');
            Assert.Equal("FriendlyName: Basler Emulation (0815-0001)", lines[0]);
            Assert.Contains("SerialNumber: 0815-0001", lines);
            Assert.All(lines, line => Assert.Matches("^[A-Za-z]+: .+$", line));
        }

        [Fact]
        public void OpensAndClosesBySerialNumber()
        {
            List<string> events = new List<string>();
            UTPylon camera = Create();
            // The delegates record the order: opened on Initiate, then closing and closed on
            // Close.
            camera.OnDeviceOpened = () => events.Add("opened");
            camera.OnDeviceClosing = () => events.Add("closing");
            camera.OnDeviceClosed = () => events.Add("closed");
            camera.Description = "0815-0001";
            Assert.True(camera.Initiate());
            Assert.True(Pylon.DeviceIsOpen(camera.hDevice));
            camera.Close();
            Assert.Equal(new[] { "opened", "closing", "closed" }, events);

            UTPylon unknown = Create();
            unknown.Description = "0815-0009";
            // A serial that no emulated camera has makes Initiate return false rather than throw.
            Assert.False(unknown.Initiate());
        }

        [Fact]
        public void SnapsSingleFramesToFiles()
        {
            UTPylon camera = Open();
            string full = SnapPng(camera);
            using (Bitmap bitmap = new Bitmap(full)) Assert.Equal(new Size(640, 480), bitmap.Size);
            Assert.Equal(Color.FromArgb(0, 0, 100), Pixel(full, 0, 0));
            // Red wraps at 256: at x = 300 in frame 0, red is 300 % 256 = 44.
            Assert.Equal(Color.FromArgb(300 % 256, 200, 100), Pixel(full, 300, 200));
            Assert.Equal(Color.FromArgb(639 % 256, 479 % 256, 100), Pixel(full, 639, 479));

            // The second frame (n = 1), cropped to its centre 100 x 50 from (270, 215).
            string cropped = NewFile(".png");
            // A 100 × 50 crop of a 640 × 480 frame starts at ((640 − 100) / 2, (480 − 50) / 2) =
            // (270, 215). In frame 1 its top-left red is therefore (270 + 1) % 256 = 15.
            Snap(camera, () => camera.SnapToFile(cropped, ImageFormat.Png, 100, 50));
            using (Bitmap bitmap = new Bitmap(cropped)) Assert.Equal(new Size(100, 50), bitmap.Size);
            Assert.Equal(Color.FromArgb((270 + 1) % 256, 215, 100), Pixel(cropped, 0, 0));

            // A monochrome frame (n = 2) has one byte a pixel, shown as grey.
            GenApi.NodeFromString(camera.GetNodeFromDevice("PixelFormat"), "Mono8");
            Assert.Equal(Color.FromArgb(46, 46, 46), Pixel(SnapPng(camera), 300, 200));
        }

        [Fact]
        public void GrabsLiveFrames()
        {
            UTPylon camera = Open();
            List<ulong> sizes = new List<ulong>(), copied = new List<ulong>();
            List<byte[]> firstPixels = new List<byte[]>();
            ManualResetEvent three = new ManualResetEvent(false), stopped = new ManualResetEvent(false);
            camera.OnAcquisition = (buffer, size, last) => sizes.Add(size);
            camera.OnImageReady = id =>
            {
                // A null destination asks for the size alone.
                UInt64 size = 0;
                // The first call only fills in size. The second copies that many bytes into the
                // unmanaged block, which is freed as soon as the first pixel has been read.
                camera.GetBuffer(IntPtr.Zero, ref size);
                IntPtr copy = Marshal.AllocHGlobal((IntPtr)(long)size);
                camera.GetBuffer(copy, ref size);
                byte[] pixel = new byte[4];
                Marshal.Copy(copy, pixel, 0, 4);
                Marshal.FreeHGlobal(copy);
                copied.Add(size);
                firstPixels.Add(pixel);
                // three is set on the third frame, so the test waits on the frame count rather
                // than on a fixed time.
                if (firstPixels.Count == 3) three.Set();
            };
            camera.OnGrabbingStopped = () => stopped.Set();
            Assert.True(camera.StartCapture());
            Assert.True(three.WaitOne(5000));
            Assert.True(camera.StopCapture());
            // WaitOne(0) succeeds only if grabbing-stopped was raised before StopCapture returned.
            Assert.True(stopped.WaitOne(0));

            // Each frame is 640 × 480 pixels of 4 bytes, which is 1,228,800 bytes, both as
            // reported to OnAcquisition and as copied.
            Assert.All(sizes, size => Assert.Equal(640UL * 480 * 4, size));
            Assert.Equal(sizes, copied);
            // Bytes are stored blue, green, red, alpha: blue 100, green 0 at y = 0, and red equal
            // to the frame number, so frame 1 has red 1.
            Assert.Equal(new byte[] { 100, 0, 0, 255 }, firstPixels[0]);
            Assert.Equal(new byte[] { 100, 0, 1, 255 }, firstPixels[1]);

            // Disposed while it grabs, the camera stops the grab first and reports no error.
            bool grabError = false;
            stopped.Reset();
            camera.OnGrabError = (e, message) => grabError = true;
            Assert.True(camera.StartCapture());
            // Release disposes the camera while frames are still arriving; stopped must already be
            // set and no grab error raised.
            Release(camera);
            Assert.True(stopped.WaitOne(0));
            Assert.False(grabError);
        }

        [Fact]
        public void SetsGainAndExposureWithinRange()
        {
            UTPylon camera = Open();
            NODE_HANDLE gain = camera.GetNodeFromDevice("GainRaw"), exposure = camera.GetNodeFromDevice("ExposureTimeAbs");
            // Gain is clamped into 0 to 500 and exposure into 100 to 100000, and both setters
            // return true even when they clamp.
            Assert.True(camera.SetGain(600));
            Assert.Equal(500, GenApi.IntegerGetValue(gain));
            Assert.True(camera.SetGain(-3));
            Assert.Equal(0, GenApi.IntegerGetValue(gain));
            Assert.True(camera.SetExposureTime(1e6));
            Assert.Equal(100000.0, GenApi.FloatGetValue(exposure));
            Assert.True(camera.SetExposureTime(50));
            Assert.Equal(100.0, GenApi.FloatGetValue(exposure));

            // A fractional gain is cut down to 12, while the exposure keeps its fraction.
            Assert.True(camera.SetGain(12.7));
            Assert.True(camera.SetExposureTime(1234.5));
            Assert.Equal(12, GenApi.IntegerGetValue(gain));
            Assert.Equal(1234.5, GenApi.FloatGetValue(exposure));
            // Blue is GainRaw x ExposureTimeAbs / 1000 = 14.8, as a whole number.
            Assert.Equal(14, Pixel(SnapPng(camera), 0, 0).B);
        }

        [Fact]
        public void SetupFormEditsCameraFeatures()
        {
            UTPylon camera = Open();
            PylonSetupForm form = (PylonSetupForm)camera.GetSetupForm();
            form.Show();
            // All feature items sit on one panel, and Top gives their order on screen.
            Control panel = All(form).OfType<PylonFeatureItem>().First().Parent;
            string[] shown = panel.Controls.OfType<PylonFeatureItem>().OrderBy(item => item.Top)
                .Select(item => All(item).OfType<Label>().First().Text).ToArray();
            NODE_HANDLE root = GenApi.NodeMapGetNode(camera.NodeMap, "Root");
            // The form's top level lists each Root category in node-map order, its display name
            // prefixed with "[+].".
            string[] categories = Enumerable.Range(0, (int)GenApi.CategoryGetNumFeatures(root))
                .Select(i => "[+]." + GenApi.NodeGetDisplayName(GenApi.CategoryGetFeatureByIndex(root, (uint)i))).ToArray();
            Assert.Equal(categories, shown);

            ((CheckBox)Find(form, "checkboxChunk Mode Active")).Checked = true;
            Assert.True(GenApi.BooleanGetValue(camera.GetNodeFromDevice("ChunkModeActive")));

            ComboBox mode = (ComboBox)Find(form, "comboboxAcquisition Mode");
            // The combo box shows display names such as "Single Frame" and writes the symbolic
            // value "SingleFrame".
            mode.SelectedIndex = mode.Items.IndexOf("Single Frame");
            Assert.Equal("SingleFrame", GenApi.NodeToString(camera.GetNodeFromDevice("AcquisitionMode")));

            PylonSliderForm slider = All(form).OfType<PylonSliderForm>().Single(s => s.NodeName == "Gain Raw");
            TextBox gainText = All(slider).OfType<TextBox>().Single();
            gainText.Text = "250";
            // The slider's text box commits on Enter, raised here through OnKeyPress.
            Raise(gainText, "OnKeyPress", new KeyPressEventArgs('\r'));
            Assert.Equal(250, GenApi.IntegerGetValue(camera.GetNodeFromDevice("GainRaw")));

            // The packet size goes in steps of 4 from 220; an entry between steps takes the step below.
            PylonSliderForm packet = All(form).OfType<PylonSliderForm>().Single(s => s.NodeName == "Gev SCPSPacket Size");
            TextBox packetText = All(packet).OfType<TextBox>().Single();
            // 1501 lies between 1500 = 220 + 320 × 4 and the next step, 1504, so the node becomes
            // 1500 and both the text and the track bar are reset to it.
            packetText.Text = "1501";
            Raise(packetText, "OnKeyPress", new KeyPressEventArgs('\r'));
            Assert.Equal(1500, GenApi.IntegerGetValue(camera.GetNodeFromDevice("GevSCPSPacketSize")));
            Assert.Equal(new object[] { "1500", 1500 }, new object[] { packetText.Text, All(packet).OfType<TrackBar>().Single().Value });

            TextBox exposureText = (TextBox)Find(form, "textboxExposure Time Abs");
            // Unlike the slider, the exposure box writes on each text change, with no Enter.
            exposureText.Text = "2500";
            Assert.Equal(2500.0, GenApi.FloatGetValue(camera.GetNodeFromDevice("ExposureTimeAbs")));

            Raise(Find(form, "buttonAcquisition Start"), "OnClick", EventArgs.Empty);
            // While acquisition runs, Width cannot be written; stopping makes it writable again.
            Assert.False(GenApi.NodeIsWritable(camera.GetNodeFromDevice("Width")));
            Raise(Find(form, "buttonAcquisition Stop"), "OnClick", EventArgs.Empty);
            Assert.True(GenApi.NodeIsWritable(camera.GetNodeFromDevice("Width")));

            PylonFeatureItem analog = panel.Controls.OfType<PylonFeatureItem>().OrderBy(item => item.Top).ElementAt(2);
            // The third item starts folded at 40 pixels, and clicking its label unfolds it to 80.
            Assert.Equal(40, analog.Height);
            Raise(All(analog).OfType<Label>().First(), "OnClick", EventArgs.Empty);
            Assert.Equal(80, analog.Height);
        }

        [Fact]
        public void NoticesRemovedCamera()
        {
            UTPylon camera = Open();
            ManualResetEvent framed = new ManualResetEvent(false), removed = new ManualResetEvent(false), stopped = new ManualResetEvent(false);
            bool grabError = false;
            camera.OnImageReady = id => framed.Set();
            camera.OnDeviceRemoved = () => removed.Set();
            camera.OnGrabbingStopped = () => stopped.Set();
            camera.OnGrabError = (e, message) => grabError = true;
            Assert.True(camera.StartCapture());
            Assert.True(framed.WaitOne(5000));

            // DeviceReset takes the emulated camera away in the middle of a grab.
            GenApi.CommandExecute(camera.GetNodeFromDevice("DeviceReset"));
            // Removal is reported before CommandExecute returns. The grab then ends with
            // grabbing-stopped and no grab error, and node handles become invalid.
            Assert.True(removed.WaitOne(0));
            Assert.True(stopped.WaitOne(5000));
            Assert.False(grabError);
            Assert.False(camera.GetNodeFromDevice("Width").IsValid);
        }

        [Fact]
        public void KeepsHostSettings()
        {
            UTPylon camera = Create();
            camera.ID = 3;
            camera.Description = "0815-0001";
            XElement element = new XElement("Device");
            // Settings are written to both a LINQ and a DOM element, and each loads back into a
            // new camera.
            Assert.True(camera.SaveToElement(element));
            XmlElement xmlElement = new XmlDocument().CreateElement("Device");
            Assert.True(camera.SaveToElement(xmlElement));

            UTPylon loaded = Create(), xmlLoaded = Create();
            Assert.True(loaded.LoadFromElement(element));
            Assert.True(xmlLoaded.LoadFromElement(xmlElement));
            Assert.Equal(new object[] { 3, "0815-0001", 3, "0815-0001" }, new object[] { loaded.ID, loaded.Description, xmlLoaded.ID, xmlLoaded.Description });
            // An element that lacks the saved settings fails to load.
            Assert.False(loaded.LoadFromElement(new XElement("Device")));

            object value = null;
            Assert.True(camera.SetParameter("Exposure", 1500.0));
            // Exposure comes back as the double that was set, while an unknown parameter name
            // returns false.
            Assert.True(camera.GetParameter("Exposure", ref value));
            Assert.Equal(1500.0, value);
            Assert.False(camera.GetParameter("Unknown", ref value));
        }

        private static Control Find(Form form, string name)
        {
            // Single throws unless the form holds exactly one control with this name.
            return All(form).Single(control => control.Name == name);
        }
    }
}
