/*
 * Checks two helpers. Timeout passes on the exception of a task that fails before the limit, and
 * the GET and POST helpers throw WebException when nothing answers at the address.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using EvmeRen.Utils;
using Xunit;

namespace EvmeRen.Tests
{
    public class UtilsTests
    {
        [Fact]
        public async Task TimeoutPassesOnTheFaultOfATaskThatEndsInTime()
        {
            var failed = Task.Run(() => throw new InvalidOperationException());

            // The task faults well within ten seconds, so the original exception, not a timeout,
            // must reach the caller.
            await Assert.ThrowsAsync<InvalidOperationException>(() => ((Task)failed).Timeout(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public async Task AnUnreachableCameraIsAFailureAndNotAnAnswer()
        {
            // Port 1 on loopback normally has no listener, so the connection is refused at once.
            var uri = new Uri("http://127.0.0.1:1/");

            await Assert.ThrowsAsync<WebException>(() => HttpRequests.GetAsync2(uri, "user", "password"));
            await Assert.ThrowsAsync<WebException>(() => HttpRequests.PostAsync2(uri, "text/plain", new Dictionary<string, string>(), new byte[1], "user", "password"));
        }
    }
}
