/*
 * Dispatches text messages received over UDP by their prefix. Keepalive messages go to
 * PbxKeepAlive, disk and address events set or clear one of two warning slots, import results pop
 * up dialogs, device refreshes update a matching device, and debug messages reach DebugTest.
 * RefreshShow reads the warning slots, rotating to the next non-empty one on each call so the
 * warning label cycles among active warnings. Dialogs, the device list refresh and the label
 * change are queued with Dispatcher.BeginInvoke rather than done inline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using pbxcommon;

namespace pbxstart
{
    /// <summary>
    /// EventWarning
    /// </summary>
    public class EventWarning
    {
        //warning message
        public List<string> warnMessages;
        /// <summary>
        /// Index of the slot shown last; nextShowMessage advances it before reading, so each search
        /// starts just after the slot shown before.
        /// </summary>
        public int currentShowID;
        public PbxKeepAlive keepAlive;

        public EventWarning()
        {
            keepAlive = new PbxKeepAlive();
            currentShowID = 0;
            warnMessages = new List<string>();
            // Two slots, indexed by the WarningType value cast to int; they must exist before
            // SetWarningMessage writes by index.
            for (int i = 0; i < 2; i++) {
                warnMessages.Add("");
            }
        }

        /// <summary>
        /// Checks prefixes in order and returns after the first match; resp stays empty except for
        /// debug messages, where it is "ok". A message that matches no prefix is only logged.
        /// </summary>
        public void UDPMessageHandle(string remote, string message, out string resp)
        {
            resp = "";
            if (message.StartsWith("keepalive")) {
                keepAlive.ParseKeepAlivePort(message);
                return;
            }

            //Disk 
            if (message.StartsWith("event:diskfull:")) {
                //start disk full
                if (message.Contains("set")) {
                    // Any diskfull message containing "set" anywhere raises the disk warning;
                    // every other diskfull message clears that slot.
                    SetWarningMessage(WarningType.Disk, Application.Current.FindResource("strRemd124").ToString());
                }
                else {
                    SetWarningMessage(WarningType.Disk, "");
                }
                return;
            }

            //IP
            if (message.StartsWith("event:ipchange:")) {
                // A "clean" message clears the address warning; other ipchange messages set it.
                if (!message.Contains("clean")) {
                    SetWarningMessage(WarningType.IPChange, Application.Current.FindResource("strRemd123").ToString());
                }
                else {
                    SetWarningMessage(WarningType.IPChange, "");
                }
                return;
            }

            if (message.StartsWith("event:importrecorddone:")) {
                // The text after the prefix fills the resource's format string, so
                // "event:importrecorddone:12" passes "12" as its first argument.
                string dialogMessage = string.Format(Application.Current.FindResource("strRemd128").ToString(), message.Substring("event:importrecorddone:".Length));

                Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                    App.ShowMessage(dialogMessage);
                }));

                return;
            }

            if (message.StartsWith("event:importrecordfail:")) {
                // The failure path uses the same format resource as success and puts the error
                // resource text in front of it inside the queued action.
                string dialogMessage = string.Format(Application.Current.FindResource("strRemd128").ToString(), message.Substring("event:importrecordfail:".Length));

                Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                    string str = Application.Current.FindResource("strError").ToString();
                    App.ShowMessage(string.Format("{0},{1}", str, dialogMessage));
                }));
                return;
            }

            if (message.StartsWith("refresh:device:")) {
                DeviceInfo tmpInfo = null;
                if (message.StartsWith("refresh:device:xml:")) {
                    // 19 and 22 are the lengths of "refresh:device:xml:" and
                    // "refresh:device:binary:", so only the payload reaches the parser.
                    tmpInfo = DeviceInfo.ReadFromXML(message.Substring(19));
                    App.log.DebugFormat("refresh device xml info {0} {1} {2}",
                        tmpInfo.DeviceMAC, tmpInfo.DownPercent, tmpInfo.Status);
                }else if(message.StartsWith("refresh:device:binary:")) {
                    tmpInfo = DeviceInfo.ReadFromBinary(message.Substring(22));
                    App.log.DebugFormat("refresh device binary info {0} {1} {2} {3}",
                        tmpInfo.DeviceName, tmpInfo.DeviceMAC, tmpInfo.DownPercent, tmpInfo.Status);
                }
                // A refresh:device: message with any other subtype leaves tmpInfo null and is
                // dropped without logging.
                if (tmpInfo != null) {
                    Device device = DeviceManage.FindDevice(tmpInfo.DeviceMAC,tmpInfo.DeviceName,tmpInfo.DeviceType);

                    if (device != null) {
                        // Num is saved before FillInfo and written back after it, so the refreshed
                        // data cannot change the device's number.
                        int num = device.Num;

                        device.FillInfo(tmpInfo);
                        device.Num = num;
                    } else {
                        App.log.DebugFormat("device {0} {1} {2} not in list", 
                            tmpInfo.DeviceName, tmpInfo.DeviceMAC, tmpInfo.DeviceType);
                        // A device that FindDevice does not return is not added here; the window's
                        // whole device list is refreshed instead.
                        App.window.Dispatcher.BeginInvoke(new Action(() => {
                            App.window.UpdateDevices();
                        }));
                    }
                }
                return;
            }

            if (message.StartsWith("debug:")) {
                DebugTest.DoDebug(message.Substring("debug:".Length));
                resp = "ok";
                return;
            }

            App.log.DebugFormat("UDPMessageHandle recv from {0}, message {1}", remote, message);

        }

        public void SetWarningMessage(WarningType t, string message)
        {
            // Only slots 0 and 1 exist; WarningType values of 2 or more are ignored rather than
            // indexing past the list.
            if (((int)t) >= 2) {
                return;
            }
            warnMessages[(int)t] = message;
        }


        public void RefreshShow()
        {
            // The message is chosen on the calling thread, which also advances currentShowID
            // there; only the label assignment is queued to the UI thread.
            string warningmsg = nextShowMessage();
            App.window.Dispatcher.BeginInvoke(new Action(() => {
                App.window.lblInfoWaring.Content = warningmsg;
            }));
        }

        private string nextShowMessage()
        {
            string msg = "";
            // Tries each slot once, starting after currentShowID and wrapping with modulo. With
            // slots ["", "B"] and currentShowID 1, it checks slot 0 (empty), then slot 1, and
            // returns "B"; if every slot is empty it returns "" and currentShowID ends where it
            // began.
            for (int i = 0; i < warnMessages.Count(); i++) {
                currentShowID++;
                currentShowID %= warnMessages.Count();
                msg = warnMessages[currentShowID];
                if (!string.IsNullOrEmpty(msg))
                    break;
            }
            return msg;
        }

    }
}
