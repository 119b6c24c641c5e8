/*
 * Checks the update check against a local HTTP listener. Requests to the update host are rerouted
 * by a registered WebRequest prefix, and the listener answers with whatever info XML the test last
 * put in xml. offered sets that XML, runs FMain's private checkfun and reports whether any FUpdate
 * window is open.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BelraTix.Tests.Support;
using Xunit;

namespace BelraTix.Tests
{
    [Collection("App")]
    public class UpdateTests
    {
        private readonly AppHost app;

        public UpdateTests(AppHost app)
        {
            this.app = app;
        }

        /// <summary>
        /// Sends the program's requests for the update host to the local listener.
        /// </summary>
        private class Local : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                // Path and query are kept, so /data/localsyncinfo.xml on the update host lands on
                // the same path of the listener.
                return WebRequest.CreateHttp("http://127.0.0.1:18765" + uri.PathAndQuery);
            }
        }

        private string xml;

        private bool offered(string name, string version)
        {
            xml = "<info name=\"" + name + "\" version=\"" + version + "\"><notes lang=\"xx\"><![CDATA[other]]></notes><notes lang=\"en\"><![CDATA[<b>notes</b>]]></notes></info>";
            typeof(FMain).GetMethod("checkfun", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app.Main, null);
            return app.ui(() => Application.OpenForms.OfType<FUpdate>().Any());
        }

        [Fact]
        public void updateIsOfferedOnlyForANewerVersionOfThisProduct()
        {
            WebRequest.RegisterPrefix("http://updates.example/", new Local());
            HttpListener http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:18765/");
            http.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext c = http.GetContext();
                        // Any other path gets an empty body.
                        byte[] b = Encoding.UTF8.GetBytes(c.Request.Url.AbsolutePath == "/data/localsyncinfo.xml" ? xml : "");
                        c.Response.OutputStream.Write(b, 0, b.Length);
                        c.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            try
            {
                // Order matters: the first two calls must open no window, since offered only asks
                // whether any FUpdate is open and none is closed in between.
                Assert.False(offered("Local Sync", "1.0.0.0"));
                Assert.False(offered("Other Sync", "2.0.0.0"));
                Assert.True(offered("Local Sync", "1.0.0.1"));
                app.ui(() =>
                {
                    FUpdate f = Application.OpenForms.OfType<FUpdate>().Single();
                    Assert.EndsWith(" 1.0.0.1", f.Controls.OfType<Label>().Single().Text);
                    f.Close();
                });
            }
            finally
            {
                http.Close();
            }
        }
    }
}
