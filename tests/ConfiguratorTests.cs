/*
 * Checks that a valid document applies its ServicePointManager limits, its default proxy and its
 * strategies, and that a rejected document leaves all of these as they were. The finally block
 * reloads the default settings through Server.Configure, because the configuration is shared by
 * every test.
 */
using System;
using System.Net;
using System.Xml;
using Xunit;

namespace SymeLio.Tests
{
    public class ConfiguratorTests
    {
        [Fact]
        public void ValidDocumentConfiguresStrategiesAndRejectedOneKeepsThem()
        {
            var doc = new XmlDocument();
            doc.LoadXml("<HttpConfig><DefaultConnectionLimit>7</DefaultConnectionLimit><Expect100Continue>false</Expect100Continue>"
                + "<DefaultWebProxy><Server>127.0.0.1</Server><Port>3128</Port><UserName>user</UserName></DefaultWebProxy>"
                + Server.Strategy("configured", "Get", 1000, 0, false, "text") + "</HttpConfig>");
            try {
                Assert.True(Configurator.Config(doc));
                Configurator.GetManager().CreateDownload("configured");
                Assert.Equal(7, ServicePointManager.DefaultConnectionLimit);
                Assert.False(ServicePointManager.Expect100Continue);
                var credentials = (NetworkCredential)WebRequest.DefaultWebProxy.Credentials;
                Assert.Equal("user", credentials.UserName);
                // The proxy element has no Password, and the test expects an empty string rather
                // than null.
                Assert.Equal("", credentials.Password);

                // Removing Timeout is what makes this strategy invalid.
                var broken = Server.Config(Server.Strategy("other", "Get", 1000, 0, false, "text").Replace("<Timeout>1000</Timeout>", ""));
                Assert.False(Configurator.Config(broken));
                Configurator.GetManager().CreateDownload("configured");
                // Nothing from the rejected document is kept, so "other" is unknown while
                // "configured" still works.
                Assert.Throws<InvalidOperationException>(() => Configurator.GetManager().CreateDownload("other"));
                Assert.Equal(7, ServicePointManager.DefaultConnectionLimit);
            } finally {
                Server.Configure();
            }
        }
    }
}
