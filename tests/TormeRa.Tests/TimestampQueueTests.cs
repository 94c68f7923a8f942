using System;
using TormeRa.DocumentDescription;
using Xunit;

namespace TormeRa.Tests
{
    public class TimestampQueueTests
    {
        [Fact]
        public void KeepsTheLastFiveTimestampsAcrossItsStringForm()
        {
            var queue = new TimestampQueue(null);
            for (long t = 1; t <= 6; t++)
            {
                queue.EnqueueTimestamp(t);
            }

            var restored = new TimestampQueue(queue.ToString());
            Assert.False(restored.IsTimestrampPresent(1));
            Assert.True(restored.IsTimestrampPresent(6));

            restored.EnqueueTimestamp(7);
            Assert.False(restored.IsTimestrampPresent(2));
            Assert.True(restored.IsTimestrampPresent(3));
        }

        [Theory]
        [InlineData("1|2|3")]
        [InlineData("1|x|3/0")]
        [InlineData("1|2|3/y")]
        public void MalformedStringsAreRefused(string value)
        {
            Assert.Throws<ArgumentException>(() => new TimestampQueue(value));
        }
    }
}
