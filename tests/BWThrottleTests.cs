/*
 * Tests of BWThrottle: the measured rate, the throttle loop, the suggested chunk size and the limit
 * setter. Expected numbers that come from the embedded blob are read through ResourceBlob.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using CommonServices;
using Runtime;
using Xunit;

namespace CommonServices.Tests
{
    public class BWThrottleTests
    {
        [Fact]
        public void RateIsKilobytesOverSecondsSinceOldestSample()
        {
            BWThrottle throttle = new BWThrottle();
            Stopwatch watch = Stopwatch.StartNew();
            // Both samples count toward the rate, so the total is 60 + 90 = 150 KB.
            throttle.NotifyBandwidthUsed(60);
            Thread.Sleep(500);
            throttle.NotifyBandwidthUsed(90);

            double rate = throttle.CurrentBandwidth_KBps;

            // The stopwatch starts before the first sample, so its elapsed time is at least the
            // span the throttle measures and 150 divided by it is a lower bound; Sleep(500) waits
            // at least half a second, so 150 / 0.5 = 300 is the upper bound.
            Assert.InRange(rate, 150 / watch.Elapsed.TotalSeconds, 150 / 0.5);
        }

        [Fact]
        public void SamplesThirtySecondsOldAreDropped()
        {
            BWThrottle throttle = new BWThrottle();
            throttle.NotifyBandwidthUsed(10);
            Assert.True(throttle.CurrentBandwidth_KBps > 0);

            // 30.1 seconds is just past the 30-second window, so the only sample has aged out and
            // the rate reads exactly zero; this test takes over half a minute.
            Thread.Sleep(30100);

            Assert.Equal(0, throttle.CurrentBandwidth_KBps);
        }

        [Fact]
        public void RequestBandwidthBlocksAboveTheLimitUntilItIsRaised()
        {
            BWThrottle throttle = new BWThrottle();
            // 100000 KB reported at once puts the measured rate far above the default limit, so
            // the next request has to wait.
            throttle.NotifyBandwidthUsed(100000);
            Thread requester = new Thread(() => throttle.RequestBandwidth(1));
            requester.Start();

            // Join returning false after 500 ms shows the requester is still blocked; its return
            // after the limit is raised shows the wait notices a new limit.
            Assert.False(requester.Join(500));
            throttle.BandwidthLimit_KBps = double.MaxValue;
            Assert.True(requester.Join(10000));

            // A limit of zero disables the throttle: no wait, though the rate is far above it.
            throttle.BandwidthLimit_KBps = 0;
            // A background thread cannot keep the test process alive if the request never returns.
            requester = new Thread(() => throttle.RequestBandwidth(1)) { IsBackground = true };
            requester.Start();
            Assert.True(requester.Join(2000));
        }

        [Fact]
        public void ChunkSizeFollowsTheLimitTruncatedToWholeKilobytes()
        {
            BWThrottle throttle = new BWThrottle();
            throttle.BandwidthLimit_KBps = 8.9;

            // 8.9 is cut to 8 whole KB before scaling; the expected size multiplies first and then
            // divides in integer arithmetic, so any remainder is dropped.
            Assert.Equal(8 * ResourceBlob.ReadInt32(88) / ResourceBlob.ReadInt32(92), throttle.GetSuggestedChunkSize());
        }

        [Fact]
        public void ChunkSizeFollowsTheMeasuredRateWhenTheLimitIsDisabled()
        {
            BWThrottle throttle = new BWThrottle();
            // The test name takes the value read at offset 76 as one that disables the limit.
            throttle.BandwidthLimit_KBps = ResourceBlob.ReadDouble(76);

            // No samples: the rate is zero and the size is the floor.
            Assert.Equal(ResourceBlob.ReadInt32(72) * (int)ResourceBlob.ReadDouble(56), throttle.GetSuggestedChunkSize());

            // A huge rate: the size is capped.
            throttle.NotifyBandwidthUsed(1e9);
            // 1e9 KB just reported makes the rate huge, so the size stops at the cap read at
            // offset 84 rather than scaling with the rate.
            Assert.Equal(ResourceBlob.ReadInt32(84), throttle.GetSuggestedChunkSize());
        }

        [Fact]
        public void SettingTheLimitRaisesPropertyChangedOnlyOnAChangeAndMapsTheSentinel()
        {
            BWThrottle throttle = new BWThrottle();
            // A new throttle starts with the limit read at offset 140.
            Assert.Equal(ResourceBlob.ReadDouble(140), throttle.BandwidthLimit_KBps);
            List<string> changed = new List<string>();
            throttle.PropertyChanged += changed.Add;

            // Assigning the current value must raise no event.
            throttle.BandwidthLimit_KBps = throttle.BandwidthLimit_KBps;
            Assert.Empty(changed);

            throttle.BandwidthLimit_KBps = 42;
            // The handler receives the property's name as a string, once for each real change.
            Assert.Equal(new[] { "BandwidthLimit_KBps" }, changed);
            Assert.Equal(42, throttle.BandwidthLimit_KBps);

            // The sentinel is stored as another value.
            throttle.BandwidthLimit_KBps = ResourceBlob.ReadDouble(4);
            // The value read at offset 4 is not stored as given: the getter returns the value read
            // at offset 12.
            Assert.Equal(ResourceBlob.ReadDouble(12), throttle.BandwidthLimit_KBps);
        }

        [Fact]
        public void MovingTheLimitOffZeroDropsTheSamples()
        {
            BWThrottle throttle = new BWThrottle();
            throttle.BandwidthLimit_KBps = 0;
            throttle.NotifyBandwidthUsed(1000);

            // Samples taken while the limit was zero are dropped when it moves to 50, so the rate
            // falls to zero at once instead of after the 30-second window.
            throttle.BandwidthLimit_KBps = 50;

            Assert.Equal(0, throttle.CurrentBandwidth_KBps);
        }
    }
}
