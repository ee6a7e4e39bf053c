/*
 * Returns the serial number of an attached USB dongle. It keeps the last dongle it found so that
 * later calls can confirm it with one narrow WMI lookup instead of scanning every configured
 * VID/PID pair. All work runs under one lock, so concurrent callers share a consistent cached
 * dongle and never scan at the same time. Each call logs how long it took.
 */
using System.Diagnostics;
using log4net;

namespace usb_desk_check_in_cs
{
    class DongleReader
    {
        private static ILog LOG = LogManager.GetLogger(typeof(DongleReader));

        private readonly USBDeviceLocator deviceLocator;
        private USBDeviceInfo lastKnownDongle;
        /// <summary>
        /// Guards lastKnownDongle and serializes the device queries made by getDongleId across
        /// callers.
        /// </summary>
        private readonly object _syncRoot = new object();

        public DongleReader(USBDeviceLocator deviceLocator)
        {
            this.deviceLocator = deviceLocator;
        }

        internal string getDongleId()
        {
            lock (_syncRoot)
            {
                var stopwatch = Stopwatch.StartNew();

                if (lastKnownDongle != null)
                {
                    if (deviceLocator.isDeviceAttached(lastKnownDongle))
                    {
                        stopwatch.Stop();
                        LOG.Debug("Dongle update took: " + stopwatch.ElapsedMilliseconds + " ms.");
                        return lastKnownDongle.SerialNo;
                    }
                    // The cached dongle is no longer attached, so it is dropped and the full scan
                    // below decides; a different dongle found there replaces it.
                    lastKnownDongle = null;
                }
                
                USBDeviceInfo dongle = deviceLocator.FindConnectedDongle();
                if (dongle != null)
                {
                    lastKnownDongle = dongle;
                    stopwatch.Stop();
                    LOG.Debug("Dongle update took: " + stopwatch.ElapsedMilliseconds + " ms.");
                    return dongle.SerialNo;
                }

                LOG.Debug("Unable to find connected USB dongle.");
                stopwatch.Stop();
                LOG.Debug("Dongle update took: " + stopwatch.ElapsedMilliseconds + " ms.");
                // Null means no configured dongle is attached, and the cache stays empty.
                return null;
            }
        }

    }
}
