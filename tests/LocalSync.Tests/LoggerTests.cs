/*
 * Checks that Logger passes messages to LogEvent subscribers in the order they were logged, on a
 * thread other than the logging one. Each message also carries the SslServer.isSsl value seen for
 * that call: false before the flag is set, true after.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BelraTix.Model;
using BelraTix.Net;
using Xunit;

namespace BelraTix.Tests
{
    [Collection("App")]
    public class LoggerTests
    {
        [Fact]
        public void messagesReachListenersInOrderOffTheCallerThreadWithItsSslFlag()
        {
            var got = new List<string>();
            int caller = 0;
            Logger.LogHandler h = (t, s, m, ssl) =>
            {
                // Other tests log through the same Logger, so messages without the prefix are
                // ignored.
                if (!m.StartsWith("logger-test")) return;
                // Each entry records the message, severity, ssl flag and whether the handler ran
                // off the logging thread.
                lock (got) got.Add(m + ":" + s + ":" + ssl + ":" + (Thread.CurrentThread.ManagedThreadId != caller));
            };
            Logger.LogEvent += h;
            try
            {
                var t = new Thread(() =>
                {
                    caller = Thread.CurrentThread.ManagedThreadId;
                    Logger.logMessage(Logger.Severity.WARNING, "logger-test 1");
                    SslServer.isSsl = true;
                    Logger.logMessage(Logger.Severity.ERROR, "logger-test 2");
                });
                t.Start();
                t.Join();
                // Delivery happens off the caller thread, so Join alone does not ensure both
                // entries have arrived. The test waits until the count reaches 2.
                Support.AppHost.waitFor(() => { lock (got) return got.Count == 2; });
                Assert.Equal(new[] { "logger-test 1:WARNING:False:True", "logger-test 2:ERROR:True:True" }, got);
            }
            finally
            {
                // The handler is removed in finally so it does not outlive the test, even when an
                // assert fails.
                Logger.LogEvent -= h;
            }
        }
    }
}
