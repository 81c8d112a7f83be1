/*
 * Checks that the guard lets a fixed number of log calls through per time window, reports how many
 * it skipped once, and opens again after the window passes.
 */
namespace Photon.SocketServer.Tests
{
    using System;
    using System.Threading;

    using Photon.SocketServer.Diagnostics;

    using Xunit;

    public class LogCountGuardTests
    {
        [Fact]
        public void LetsNThroughPerIntervalAndReportsSkipped()
        {
            // Allows two messages per 500 ms window.
            var guard = new LogCountGuard(TimeSpan.FromMilliseconds(500), 2);
            Assert.True(guard.IncrementAndCheck());
            Assert.True(guard.IncrementAndCheck());
            Assert.False(guard.IncrementAndCheck());
            Assert.False(guard.IncrementAndCheck());
            // Two calls were refused, so the count is appended. Reporting it resets the count, and
            // the next call returns the text unchanged.
            Assert.Equal("Timeout. Skipped:2", guard.AddSkippedMessagesInfo("Timeout"));
            Assert.Equal("Timeout", guard.AddSkippedMessagesInfo("Timeout"));

            // 600 ms is longer than the 500 ms window, so a new window lets the call through.
            Thread.Sleep(600);
            Assert.True(guard.IncrementAndCheck());
        }
    }
}
