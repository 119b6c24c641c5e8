/*
 * Watches, through WMI, for new USB device connections. When one looks like an Android or adb
 * device, USB networking is turned on after a five-second delay. Everything is gated on the
 * usbauto setting: while it is off, Instance returns null, the constructor does nothing and events
 * are ignored. Events arrive on a WMI thread, which hands the delayed switch to a separate thread,
 * one at a time; destroyInstance stops and releases the watcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using BelraTix.Net;
using System.Threading;

namespace BelraTix.Utils
{
    /**
     * Class that is listen android USB plug / unplug in order to be able to use the USB ADB interface
     */
    class UsbWatcher
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("UsbWatcher");

        private static UsbWatcher instance = null;
        /// <summary>
        /// Matched case-insensitively as substrings of every property value of the newly connected
        /// device.
        /// </summary>
        private static readonly string[] DEVICESSTRINGS = { "android", "DISK&VEN_HUAWEI&PROD_FILE-CD_GADGET&REV", "adb", "VID_04E8&PID_6860", "VID_054C&PID_0243" };

        private ManagementOperationObserver observer;
        private ManagementScope scope;
        private ManagementEventWatcher watcher;

        private static volatile Thread connectThread = null;

        /// <summary>
        /// Returns null while usbauto is off, so callers must allow for null. Once created, the
        /// instance is kept even if the setting is later turned off, though its events are then
        /// ignored.
        /// </summary>
        public static UsbWatcher Instance
        {
            get
            {
                if (!AppSettings.Instance.getBool("usbauto", false)) return null;
                if (instance == null)
                {
                    instance = new UsbWatcher();
                }
                return instance;
            }
        }

        protected UsbWatcher()
        {
            if (!AppSettings.Instance.getBool("usbauto", false)) return;
            try
            {
                observer = new ManagementOperationObserver();
                scope = new ManagementScope(@"root\CIMV2");
                scope.Options.EnablePrivileges = true;

                WqlEventQuery query = new WqlEventQuery();
                query.EventClassName = "__InstanceCreationEvent";
                // WMI polls for creation events every 2 seconds; the condition limits them to USB
                // controller-to-device associations.
                query.WithinInterval = new TimeSpan(0, 0, 2);
                query.Condition = "TargetInstance ISA 'Win32_USBControllerDevice' ";
                watcher = new ManagementEventWatcher(scope, query);

                watcher.EventArrived += watcher_EventArrived;
                watcher.Start();

                log.Debug("USB Watcher started");
            }
            catch (Exception e)
            {
                // On failure every WMI field is nulled, so destroyInstance skips a half-built
                // watcher.
                observer = null;
                scope = null;
                watcher = null;
                log.Error("Could not initialize usb watcher", e);
            }
        }

        void watcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            log.Debug("USB Event Arrived");

            if (!AppSettings.Instance.getBool("usbauto", false)) return;

            bool found = false;
            HashSet<string> foundDevices = new HashSet<string>();

            // Each event property that holds an embedded object is scanned property by property,
            // and the first match stops both loops.
            foreach (var item in e.NewEvent.Properties)
            {
                ManagementBaseObject mbo = null;
                if ((mbo = item.Value as ManagementBaseObject) != null)
                {
                    foreach (var property in mbo.Properties)
                    {
                        string value = (property != null && property.Value != null) ? property.Value.ToString() : null;

                        if (value != null)
                        {
                            string lowerValue = value.ToLower();
                            foreach (String deviceString in DEVICESSTRINGS)
                            {
                                if (lowerValue.Contains(deviceString.ToLower()))
                                {
                                    found = true;
                                    break;
                                }
                            }
                            if (found) break;
                        }
                        // Values seen without a match are kept only for the debug line that lists
                        // the devices when nothing matched.
                        if(!found) foundDevices.Add(value);
                    }
                }
                if (found) break;
            }
            // Only one delayed connect runs at a time. connectThread is volatile and is cleared by
            // runUsbConnect when it finishes.
            if (found && !NetInit.UseUsb && connectThread == null)
            {
                connectThread = new Thread(runUsbConnect);
                connectThread.Start();
            }
            if(!found) {
                log.Debug("USB devices: " + String.Join("|", foundDevices.ToArray()));
            }
        }

        public static void destroyInstance()
        {
            if (instance != null)
            {
                // Null when the constructor failed or usbauto was off when the instance was
                // created.
                if (instance.watcher != null)
                {
                    instance.watcher.Stop();
                    instance.watcher.Dispose();
                }
                instance = null;
            }
        }

        /// <summary>
        /// Sleeps 5 seconds, then checks UseUsb again, since it may have changed during the wait.
        /// connectThread is cleared in finally even if setting UseUsb throws.
        /// </summary>
        public static void runUsbConnect()
        {
            try
            {
                Thread.Sleep(1000 * 5);
                if (!NetInit.UseUsb)
                {
                    NetInit.UseUsb = true;
                }
            }
            catch (Exception) { }
            finally
            {
                connectThread = null;
            }
        }
    }
}
