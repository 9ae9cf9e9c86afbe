/*
 * Queries the Pylon runtime for attached cameras and turns each one into a plain Device record
 * holding its friendly name, full name, serial number, enumeration index and a tooltip listing
 * every device-info property.
 */
namespace DRAVALIN.Device
{
    using System.Collections.Generic;
    using PylonC.NET;

    public static class PylonDeviceEnumerator
    {
        public static List<Device> EnumerateDevices()
        {
            List<Device> devices = new List<Device>();

            // Pylon.EnumerateDevices refreshes the device list and returns its size; the indices 0
            // to count-1 passed to GetDeviceInfoHandle below refer to that list.
            uint numberOfDevices = Pylon.EnumerateDevices();
            for (uint i = 0; i < numberOfDevices; ++i)
            {
                var device = new Device();

                PYLON_DEVICE_INFO_HANDLE hDi = Pylon.GetDeviceInfoHandle(i);
                device.Name = Pylon.DeviceInfoGetPropertyValueByName(hDi, "FriendlyName");
                device.FullName = Pylon.DeviceInfoGetPropertyValueByName(hDi, "FullName");
                device.Index = i;
                device.SerialNum = Pylon.DeviceInfoGetPropertyValueByName(hDi, "SerialNumber");

                string tooltip = "";
                uint numProperties = Pylon.DeviceInfoGetNumProperties(hDi);
                if (0 != numProperties)
                {
                    for (uint k = 0; k < numProperties; ++k)
                    {
                        // Each property becomes "Name: Value", with a newline between entries but
                        // none after the last, so two properties give "A: x\nB: y".
                        tooltip += Pylon.DeviceInfoGetPropertyName(hDi, k) + ": " + Pylon.DeviceInfoGetPropertyValueByIndex(hDi, k);
                        if (k != numProperties - 1)
                        {
                            tooltip += "\n";
                        }
                    }
                }
                device.Tooltip = tooltip;

                devices.Add(device);
            }
            return devices;
        }

        public class Device
        {
            public string Name;
            public string FullName;
            public string Tooltip;
            public string SerialNum;
            public uint Index;
        }
    }
}
