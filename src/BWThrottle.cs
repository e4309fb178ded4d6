/*
 * Measures combined upload and download throughput and holds callers back while it runs above a
 * cap. NotifyBandwidthUsed appends timestamped kilobyte samples to a shared list. Reading
 * CurrentBandwidth_KBps first drops samples older than thirty seconds, then divides the remaining
 * kilobytes by the time since the oldest sample. RequestBandwidth re-reads that rate in a sleep
 * loop until it is no longer above BandwidthLimit_KBps, and GetSuggestedChunkSize derives a size
 * from the same rate and limit. Every read and write of the sample list happens under a lock on
 * it, and the limit setter empties the list when the limit moves off zero. A limit of zero
 * disables the throttle, so RequestBandwidth never waits then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Runtime;

namespace CommonServices
{
    /// <summary>
    /// A bandwidth shaping class that takes into consideration the bandwidth used by all
    /// transfers (uploads and downloads). This class does NOT run asynchronously.
    /// 
    /// To use this class, call NotifyBandwidthUsed to register all bandwidth transferred
    /// since its last call. RequestBandwidth can then be called before each transfer; it
    /// blocks while the current bandwidth exceeds the limit. GetSuggestedChunkSize gives
    /// the chunk size that should be used.
    /// 
    /// This class requires the BandwidthLimit (either persisted or set by the user) to actually
    /// shape the bandwidth. 
    /// </summary>
    public class BWThrottle
    {
        // Bandwidth requests will be kept for this many seconds
        private const long SECONDS_TO_REMEMBER = 30;

        /// <summary>
        /// One call to NotifyBandwidthUsed: the kilobytes reported and the DateTime.Now tick count
        /// at which they were recorded.
        /// </summary>
        private struct BandwidthSample
        {
            public double KBTransferred;
            public long TimestampTicks;
        };

        // The list of transfers that have occurred. Data older than SECONDS_TO_REMEMBER seconds will be deleted.
        private List<BandwidthSample> bytesOverTime_;

        // True when we need to recalc CurrentBandwidth_KBps
        private bool kBpsNeedsUpdating_ = false;

        // Optimization. Zero stays zero, so keep track of that
        private bool lastBandwidthWasZero_ = false;

        // Whether or not the user et al can set the bandwidth limit
        public bool OptionsCanSetLimit;

        /// <summary>
        /// Constructor. Makes sure our bandwidth buffer is properly initialized, and sets our parameters.
        /// </summary>
        public BWThrottle()
        {
            bytesOverTime_ = new List<BandwidthSample>();
            lastBandwidthWasZero_ = BandwidthLimit_KBps == 0;
            // The limit goes through the property setter, so the change-notification and
            // buffer-reset rules below apply to this initial value as well.
            BandwidthLimit_KBps = ResourceBlob.ReadDouble(140);
            OptionsCanSetLimit = false;
        }

        // True when there are transfers in the bandwidth buffer
        private bool HasTransfers_ { get { return bytesOverTime_.Count > 0; } }

        public delegate void PropertyChangedHandler(string propertyName);

        double bandwidthLimit_KBps_ = 0.0;        
        public double BandwidthLimit_KBps
        {
            get
            {
                return bandwidthLimit_KBps_;
            }
            set
            {
                // Assigning the current value again does nothing and raises no event.
                if (bandwidthLimit_KBps_ != value)
                {
                    // An incoming value equal to ResourceBlob.ReadDouble(4) is never stored
                    // itself; ResourceBlob.ReadDouble(12) is stored in its place.
                    if (value == ResourceBlob.ReadDouble(4))
                    {
                        bandwidthLimit_KBps_ = ResourceBlob.ReadDouble(12);
                    }
                    else
                    {
                        // When re-enabling from disabled, start with a fresh transfer bandwidth buffer
                        if (bandwidthLimit_KBps_ == 0)
                        {
                            // The list is emptied under its own lock, so samples recorded while
                            // the limit was zero are dropped, and the rate is measured from
                            // scratch.
                            lock (bytesOverTime_)
                            {
                                bytesOverTime_.Clear();
                            }
                        }

                        bandwidthLimit_KBps_ = value;
                    }

                    // Subscribers get the property name as a string, and they are notified only
                    // when the stored value actually changed.
                    if (PropertyChanged != null)
                        PropertyChanged("BandwidthLimit_KBps");
                }
            }
        }

        public event PropertyChangedHandler PropertyChanged;

        /// <summary>
        /// Cached result of the last rate calculation; it is returned unchanged when none of the
        /// recalculation conditions hold.
        /// </summary>
        double currentBandwidth_KBps_ = 0;
        /// <summary>
        /// Returns the bandwidth that has been used so far in kilobytes per second.
        /// </summary>
        public double CurrentBandwidth_KBps
        {
            get
            {
                // First, remove old data
                RecheckTransferBandwidth_();

                // If we need to recalc the number of kbps, do it here
                if (kBpsNeedsUpdating_ || lastBandwidthWasZero_ || HasTransfers_)
                {
                    double totalBytesTransferred = 0;

                    // Starts at the largest tick value so that the first sample always becomes the
                    // oldest. Example: samples of 60 KB and 90 KB, the oldest 10 seconds old, give
                    // 150 / 10 = 15 KBps. With an empty buffer the sum is zero, so the rate comes
                    // out as zero.
                    long leastTimeStamp = DateTime.MaxValue.Ticks;

                   lock (bytesOverTime_)
                    foreach (BandwidthSample transfer in bytesOverTime_)
                    {
                        totalBytesTransferred += transfer.KBTransferred;

                        if (transfer.TimestampTicks < leastTimeStamp)
                            leastTimeStamp = transfer.TimestampTicks;
                    }

                    // The timeInterval between the two furthest apart points we have in the bandwidth buffer list
                    TimeSpan timeInterval = new TimeSpan(DateTime.Now.Ticks - leastTimeStamp);

                    // The number of seconds in that timeInterval
                    double secondsInterval = timeInterval.TotalSeconds;

                    // The KBps is just the two divided
                    currentBandwidth_KBps_ = totalBytesTransferred / secondsInterval;

                    // Cleared here so that a later read recomputes only if pruning removes samples
                    // again or the buffer is still non-empty.
                    kBpsNeedsUpdating_ = false;
                }

                return currentBandwidth_KBps_;
            }
        }

        public int GetSuggestedChunkSize()
        {

            // Scales the measured rate down before the logarithm below; a rate of zero makes
            // Math.Log return negative infinity, so Math.Max then picks
            // ResourceBlob.ReadDouble(56).
            double max = CurrentBandwidth_KBps / ResourceBlob.ReadDouble(48);

            // The logarithm of max divided by the logarithm of ResourceBlob.ReadDouble(64) is the
            // logarithm in that base. It is rounded up and floored at ResourceBlob.ReadDouble(56),
            // then multiplied by ResourceBlob.ReadInt32(72).
            int suggestedChunk = ResourceBlob.ReadInt32(72) * (int)Math.Max(ResourceBlob.ReadDouble(56), Math.Ceiling(Math.Log(max) / Math.Log(ResourceBlob.ReadDouble(64))));
            
            // The rate-based size is used only when the limit equals this value, and then it is
            // capped at ResourceBlob.ReadInt32(84). Any other limit ignores the measured rate.
            if (BandwidthLimit_KBps == ResourceBlob.ReadDouble(76))
            {
                return (Math.Min(ResourceBlob.ReadInt32(84), suggestedChunk));
            }
            else
            { 
                // The limit is truncated to int before the multiply, and the division is integer
                // division, so fractions are lost at both steps.
                return (int)BandwidthLimit_KBps * ResourceBlob.ReadInt32(88) / ResourceBlob.ReadInt32(92);
            }
        }
        /// <summary>
        /// Requests that kBRequested KB of bandwidth be consumed; 
        /// this call blocks until there is enough bandwidth to fit this request without exceeeding the bandwdith limit.
        /// </summary>
        public void RequestBandwidth(double kBRequested)
        {
            // Ping for new data to either stop or allow the transfer to continue; a limit of zero
            // means throttling is disabled, so the request never waits then
            while (BandwidthLimit_KBps != 0 && CurrentBandwidth_KBps > BandwidthLimit_KBps)
            {
                // Wait, then try again
                Thread.Sleep(ResourceBlob.ReadInt32(96));
            }
        }
/// <summary>
        /// This registers the number of kBTransferred that got transferred since the last time this 
        /// was called. This should be called at least once every SECONDS_TO_REMEMBER seconds so that
        /// the bandwidth throttling algorithm performs correctly. 
        /// 
        /// - kBTransferred: the kilobytes that have been transferred since the last call to this function
        /// </summary>
        public void NotifyBandwidthUsed(double kBTransferred)
        {
            lock (bytesOverTime_)
            {
                BandwidthSample newTransfer = new BandwidthSample();
                // The timestamp is taken inside the lock, so samples enter the list in the order
                // of their timestamps.
                newTransfer.TimestampTicks = DateTime.Now.Ticks;
                newTransfer.KBTransferred = kBTransferred;

                bytesOverTime_.Add(newTransfer);
            }
        }

        /// <summary>
        /// Removes any bytes transferred messages that are over SECONDS_TO_REMEMBER seconds old.
        /// This function takes care of determining if a CurrentBandwidth_KBps calculation is needed. 
        /// </summary>
        private void RecheckTransferBandwidth_()
        {
            long currentTicks = DateTime.Now.Ticks;
            // The cutoff lies 30 × TimeSpan.TicksPerSecond ticks back, so a sample recorded exactly
            // 30 seconds ago or earlier is cut off.
            long oldestTicks = currentTicks - SECONDS_TO_REMEMBER * TimeSpan.TicksPerSecond;

            List<BandwidthSample> toRemove = new List<BandwidthSample>();

            lock (bytesOverTime_)
            {
                int numToRemove = 0;
                // Remove all transfers over SECONDS_TO_REMEMBER seconds old
                foreach (BandwidthSample transfer in bytesOverTime_)
                {
                    // Samples are collected first and removed afterwards because List.Remove
                    // cannot be called while a foreach is enumerating the same list.
                    if (oldestTicks >= transfer.TimestampTicks)
                        toRemove.Add(transfer);
                }

                // Remove deletes the first sample with equal field values. Two identical samples
                // both sit in toRemove, so both are still deleted.
                foreach (BandwidthSample transfer in toRemove)
                {
                    // Remove it from the buffer
                    bytesOverTime_.Remove(transfer);

                    numToRemove += 1;
                }

                // Pruning a sample forces a recalculation. When nothing is pruned the flag is
                // cleared, and the property getter then relies on the buffer being non-empty to
                // decide whether to recompute.
                if (numToRemove > 0)
                {
                    kBpsNeedsUpdating_ = true;
                    lastBandwidthWasZero_ = false;
                }
                else
                    kBpsNeedsUpdating_ = false;
            }
        }
    }
}
