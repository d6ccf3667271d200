/*
 * Feeds timed packets with counters into ReceiveStatistics and checks its loss, reordering, count,
 * byte and interval figures against hand-worked values.
 */
using System;
using EthernetPacketGenerator;
using Xunit;

namespace EthernetPacketGenerator.Tests
{
    public class ReceiveStatisticsTests
    {
        private static readonly DateTime Start = new DateTime(2026, 1, 1);

        /// <summary>
        /// The values come in pairs of millisecond offset and counter, and each packet counts as
        /// 100 bytes; for example, 0, 1, 10, 2 adds counter 1 at Start and counter 2 at 10 ms.
        /// </summary>
        private static ReceiveStatistics Arrivals(double? nominal, params double[] millisecondsAndCounters)
        {
            ReceiveStatistics statistics = new ReceiveStatistics(nominal);
            for (int i = 0; i < millisecondsAndCounters.Length; i += 2)
            {
                statistics.AddPacket(Start.AddMilliseconds(millisecondsAndCounters[i]), (ulong)millisecondsAndCounters[i + 1], 100);
            }
            return statistics;
        }

        [Fact]
        public void GapCountsAsLostUntilTheLatePacketArrives()
        {
            // Counters 1, 2 and 4 leave 3 missing, so one packet is lost; when 3 arrives late, the
            // loss is cleared and the packet is counted as out of order.
            ReceiveStatistics statistics = Arrivals(null, 0, 1, 10, 2, 20, 4);
            Assert.Equal(1UL, statistics.LostPacketCount);
            Assert.Equal(0UL, statistics.OutOfOrderCount);

            statistics.AddPacket(Start.AddMilliseconds(30), 3, 100);
            Assert.Equal(0UL, statistics.LostPacketCount);
            Assert.Equal(1UL, statistics.OutOfOrderCount);
            Assert.Equal(4UL, statistics.PacketsReceived);
            Assert.Equal(400UL, statistics.BytesReceived);
        }

        [Fact]
        public void IntervalsGiveAverageAndMapdv()
        {
            ReceiveStatistics withNominal = Arrivals(10, 0, 1, 10, 2, 22, 3);
            Assert.Equal(11, withNominal.AverageInterval, 0.01);
            // The intervals are 10 and 12 ms, so their average is 11, and the deviations from the
            // nominal 10 are 0 and 2, with a mean of 1.
            Assert.Equal(1, withNominal.MAPDV, 0.01);

            ReceiveStatistics withoutNominal = Arrivals(null, 0, 1, 10, 2, 22, 3);
            Assert.Equal(0, withoutNominal.MAPDV);
        }

        [Fact]
        public void MppdvIsTheMeanOfTheIntervalDifferences()
        {
            // Intervals of 10 and 12 ms give one difference of 2 ms.
            Assert.Equal(2, Arrivals(null, 0, 1, 10, 2, 22, 3).MPPDV, 0.01);
        }
    }
}
