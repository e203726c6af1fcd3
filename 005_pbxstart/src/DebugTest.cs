/*
 * Simulates download progress for "status" debug messages by raising the first device's percentage
 * by ten per call and setting its status text.
 */
using System;
using pbxcommon;

namespace pbxstart
{
    public class DebugTest
    {
        public DebugTest()
        {

        }

        public static void DoDebug(string message)
        {
            if (message.StartsWith("status")) {
                // At 90 it becomes 100 with the downloading flag still set; the next call sees 100
                // and clears the flag.
                if (App.allDevices[0].Downpercent < 100) {
                    App.allDevices[0].Downpercent += 10;
                    App.allDevices[0].Isdowning = true;
                } else {
                    App.allDevices[0].Isdowning = false;
                }

                App.allDevices[0].Status = string.Format("{0}-{1}", message, DeviceManage.allDevices[0].Downpercent);
            }
        }
    }
}
