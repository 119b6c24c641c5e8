/*
 * Checks the program's first answers to a phone on the plain port. These are ServerInfo's members
 * and a fault for an unknown method that leaves the connection open. It also checks the database
 * and log files in the app folder, and a registration check that answers go only for a paired uid.
 */
using System;
using System.IO;
using BelraTix.Db;
using BelraTix.Net;
using BelraTix.Tests.Support;
using Xunit;

namespace BelraTix.Tests
{
    [Collection("App")]
    public class StartTests
    {
        private readonly AppHost app;

        public StartTests(AppHost app)
        {
            this.app = app;
        }

        [Fact]
        public void phoneGetsServerInfoAndAFaultForAnUnknownMethod()
        {
            using (Phone phone = new Phone())
            {
                var info = phone.callStruct("belratix.ServerInfo");
                // Numbers may come back as int or long depending on the XML type sent, so both
                // sides are widened to long before comparing.
                Assert.Equal(0L, Convert.ToInt64(info["rid"]));
                Assert.Equal(37L, Convert.ToInt64(info["protoVersion"]));
                Assert.Equal(Dao.Instance.getDbUid(), info["uid"]);
                Assert.Equal(Environment.MachineName, info["machinename"]);
                Assert.Equal(SslServer.Port, Convert.ToInt32(info["sslPort"]));

                // The fault is thrown by Phone.call after it has read the whole reply frame, so
                // the stream stays in step for the next call.
                Assert.Throws<FaultException>(() => phone.call("belratix.NoSuchMethod"));
                // The connection stays usable after the fault.
                Assert.Equal(info["uid"], phone.callStruct("belratix.ServerInfo")["uid"]);
            }
            Assert.True(File.Exists(Path.Combine(AppHost.AppFolder, "localsync.db")));
            Assert.True(File.Exists(Path.Combine(AppHost.AppFolder, "localsync.txt")));
        }

        [Fact]
        public void registrationCheckAnswersGoForAPairedDeviceOnly()
        {
            Pairing.pair(app, "start-paired");
            using (Phone phone = new Phone())
            {
                var ok = phone.callStruct("belratix.InitiateSyncRequest", new { uid = "start-paired", type = 10, conflwin = 0 });
                Assert.Equal(0L, Convert.ToInt64(ok["rid"]));
                Assert.Equal("go", ok["text"]);
                var unknown = phone.callStruct("belratix.InitiateSyncRequest", new { uid = "start-unknown", type = 10, conflwin = 0 });
                // An unpaired uid gets rid -3 instead of 0; its text is not checked.
                Assert.Equal(-3L, Convert.ToInt64(unknown["rid"]));
            }
        }
    }
}
