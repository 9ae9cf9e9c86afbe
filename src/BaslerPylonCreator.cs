/*
 * Supplies new UTPylon camera objects through UTDeviceCreatorInterface. The Guid attribute gives
 * the class a fixed COM identity, and Dispose holds no resources.
 */
using System;
using System.Runtime.InteropServices;

using PylonC.NET;

using ParaNameType = System.String;

using PValue = DRAVALIN.CommonTypeUtility.ExVariant;

namespace DRAVALIN.Device
{
    [Guid("76306A34-84D1-4491-A816-E83BEC9F3ECB")]
    public class BaslerPylonCreator : UTDeviceCreatorInterface
    {
        public BaslerPylonCreator()
        {
        }

        public void Dispose()
        {
            
        }
        ~BaslerPylonCreator()
        {
            Dispose();
        }

        public UTBaseDevice CreateInstance()
        {
            // Each call returns a separate camera object.
            return new UTPylon();
        }
    }
}
