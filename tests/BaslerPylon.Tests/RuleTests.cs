/*
 * Checks the rules the jobs depend on. A static device count brings up the runtime and takes it
 * down. A re-initiate notifies the host only outside form-control mode, and a frame is handed over
 * only while it is queued. Nodes come only from an open camera, and grabs start only on an idle
 * one. Bitmaps follow the frame size, and the setup form tracks the camera and disposes its parts.
 * CameraTest.Dispose brings the count back to zero after each test, which the first test needs for
 * its starting assert.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DRAVALIN.CommonUtility;
using DRAVALIN.Device;
using PylonC.NET;
using Xunit;

namespace BaslerPylon.Tests
{
    /// <summary>The rules that the jobs rest on.</summary>
    public class RuleTests : CameraTest
    {
        [Fact]
        public void RuntimeLivesFromFirstDeviceToLastDispose()
        {
            Assert.Equal(0, UTPylon.StaticNumOfDevice);
            // With no device alive, enumeration throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => Pylon.EnumerateDevices());
            UTPylon first = Create(), second = Create();
            Assert.Equal(2, UTPylon.StaticNumOfDevice);
            Release(first);
            // Disposing the released camera again leaves the count at 1, so a device is counted
            // down only once.
            first.Dispose();
            Assert.Equal(1, UTPylon.StaticNumOfDevice);
            // While one device remains, the runtime still sees both emulated cameras.
            Assert.Equal(2u, Pylon.EnumerateDevices());
            Release(second);
            Assert.Equal(0, UTPylon.StaticNumOfDevice);
            Assert.Throws<InvalidOperationException>(() => Pylon.EnumerateDevices());
        }

        [Fact]
        public void ReInitiateNotifiesOnlyOutsideFormControl()
        {
            UTPylon camera = Create();
            int selected = 0;
            camera.OnDeviceSelected = () => selected++;
            Assert.True(camera.ReInitiate());
            // ReInitiate calls OnDeviceSelected once, but not in form-control display mode.
            Assert.Equal(1, selected);
            camera.DisplayMode = DISPLAYMODE.DISPLAYMODE_FORMCTRL;
            Assert.True(camera.ReInitiate());
            Assert.Equal(1, selected);
        }

        [Fact]
        public void NothingIsHandedOverWithoutAQueuedFrame()
        {
            UTPylon camera = Open();
            SnapPng(camera);
            IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(16);
            UInt64 size = 0;
            // The frame has already been taken: a real buffer gets size 0 and a true result.
            Assert.True(camera.GetBuffer(buffer, ref size));
            System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
            Assert.Equal(0UL, size);
            // A null destination, which asks for the size, returns false when no frame is queued.
            Assert.False(camera.GetBuffer(IntPtr.Zero, ref size));
            Assert.Null(camera.GetBitmap());
            Assert.False(camera.SnapToFile(NewFile(".jpg")));
        }

        [Fact]
        public void NodesComeOnlyFromAnOpenAttachedCamera()
        {
            UTPylon camera = Create();
            // Before Initiate and after Close, node lookups give invalid handles.
            Assert.False(camera.GetNodeFromDevice("Width").IsValid);
            camera.Description = "0815-0000";
            Assert.True(camera.Initiate());
            Assert.True(camera.GetNodeFromDevice("Width").IsValid);
            camera.Close();
            Assert.False(camera.GetNodeFromDevice("Width").IsValid);
            // With no open camera, SetGain returns false.
            Assert.False(camera.SetGain(10));
        }

        [Fact]
        public void GrabsStartOnlyOnAnOpenIdleCamera()
        {
            UTPylon closed = Create();
            // A closed camera starts neither kind of grab.
            Assert.False(closed.StartCapture());
            Assert.False(closed.Capture());

            UTPylon camera = Open();
            Assert.True(camera.StartCapture());
            // While grabbing, a second StartCapture and a Capture both return false; after
            // StopCapture a single capture is allowed.
            Assert.False(camera.StartCapture());
            Assert.False(camera.Capture());
            Assert.True(camera.StopCapture());
            Assert.True(camera.Capture());
        }

        [Fact]
        public void BitmapsTakeTheFrameSize()
        {
            UTPylon camera = Open();
            GenApi.IntegerSetValue(camera.GetNodeFromDevice("Width"), 320);
            GenApi.IntegerSetValue(camera.GetNodeFromDevice("Height"), 200);
            Size size = Size.Empty;
            Color last = Color.Empty;
            // The bitmap takes the new 320 × 200 size, and its last pixel has red 319 % 256 = 63,
            // green 199 and blue 100.
            Snap(camera, () => { Bitmap bitmap = camera.GetBitmap(); size = bitmap.Size; last = bitmap.GetPixel(319, 199); return true; });
            Assert.Equal(new Size(320, 200), size);
            Assert.Equal(Color.FromArgb(319 % 256, 199, 100), last);

            // A monochrome frame (n = 1) has one byte a pixel, shown as grey.
            GenApi.NodeFromString(camera.GetNodeFromDevice("PixelFormat"), "Mono8");
            Snap(camera, () => { last = camera.GetBitmap().GetPixel(319, 199); return true; });
            Assert.Equal(Color.FromArgb(64, 64, 64), last);
        }

        [Fact]
        public void SetupFormFollowsCameraAndSkipsUnavailableEntries()
        {
            UTPylon camera = Open();
            Assert.True(camera.StartCapture());
            // The form stops the grab before it reads the nodes, so a new grab can start.
            iSetupForm setup = camera.GetSetupForm();
            Form form = (Form)setup;
            Assert.True(camera.StartCapture());
            Assert.True(camera.StopCapture());

            PylonSliderForm slider = All(form).OfType<PylonSliderForm>().Single(s => s.NodeName == "Gain Raw");
            Assert.True(camera.SetGain(321));
            // SetGain called outside the form moves the slider's track bar to 321.
            Assert.Equal(321, All(slider).OfType<TrackBar>().Single().Value);

            ComboBox selector = (ComboBox)All(form).Single(c => c.Name == "comboboxTrigger Selector");
            // The selector lists only the available entries, with the current one selected.
            Assert.Equal(new object[] { "Acquisition Start", "Frame Start" }, selector.Items.Cast<object>().ToArray());
            Assert.Equal("Frame Start", selector.SelectedItem);

            // Shown as the host shows it, as a dialog, every nested item stays enabled; a new
            // form disposes the old one with all its parts.
            bool enabled = false;
            // Checks the nested forms once the dialog is showing, then closes it so that
            // ShowDialog returns.
            form.Shown += (sender, e) => { enabled = All(form).OfType<Form>().All(part => part.Enabled); form.Close(); };
            setup.ShowDialog(null);
            Assert.True(enabled);
            Control[] parts = All(form).ToArray();
            camera.GetSetupForm();
            // A second GetSetupForm disposes every control of the first form, nested ones
            // included.
            Assert.All(parts, part => Assert.True(part.IsDisposed));

        }
    }
}
