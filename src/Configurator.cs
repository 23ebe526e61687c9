/*
 * Loads an XML HTTP configuration, validates it against a schema embedded in the assembly, and
 * turns it into process-wide network settings plus a list of named request strategies. Config must
 * succeed before GetStrategy can find anything; until then the strategy list is null and every
 * lookup yields null. Global values go into ServicePointManager and WebRequest.DefaultWebProxy
 * only after every strategy has been built. GetManager hands out one lazily created
 * HttpSessionManager that all callers share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Net;

using SymeLio.Internal;

namespace SymeLio
{
    public class Configurator
    {
        private static HttpSessionManager _sessionMgr = null;
        /// <summary>
        /// Null until Config passes validation; each successful Config call replaces the whole list
        /// rather than merging into it.
        /// </summary>
        private static List<HttpStrategyConfiguration> _strategies;

        /// <summary>
        /// Returns false only when schema validation reports an error, and then no static or global
        /// setting is touched; parse failures after validation surface as exceptions, not as false.
        /// </summary>
        public static bool Config(XmlDocument configDoc)
        {
            Stream schemaStream = typeof(Configurator).Assembly.GetManifestResourceStream("SymeLio.HttpConfig.xsd");

            // Any schema set already attached to the document is replaced, so validation runs
            // against this schema alone.
            configDoc.Schemas = new XmlSchemaSet();
            configDoc.Schemas.Add(XmlSchema.Read(schemaStream, null));
            schemaStream.Dispose();

            bool errorOccurred = false;

            // Warnings are ignored. An Error-severity event sets the flag, and validation keeps
            // going so every error reaches the handler.
            ValidationEventHandler valEventHandler = delegate(object sender, ValidationEventArgs e)
            {
                switch (e.Severity)
                {
                    case XmlSeverityType.Error:

                        errorOccurred = true;
                        break;

                    case XmlSeverityType.Warning:

                        break;
                }
            };

            configDoc.Validate(valEventHandler);

            if (errorOccurred)
            {
                return false;
            }

            _strategies = new List<HttpStrategyConfiguration>();
            // Defaults used when the optional elements are absent: 3 connections per service
            // point, Expect100Continue on, and no proxy.
            int defaultConnetionLimit = 3;
            bool expect100Continue = true;
            IWebProxy defaultWebProxy = null;

            XmlNode xmlNode = configDoc.DocumentElement.SelectSingleNode("DefaultConnectionLimit");
            if (xmlNode != null)
            {
                defaultConnetionLimit = int.Parse(xmlNode.InnerText);
            }
            xmlNode = configDoc.DocumentElement.SelectSingleNode("Expect100Continue");
            if (xmlNode != null)
            {
                expect100Continue = bool.Parse(xmlNode.InnerText);
            }
            // When DefaultWebProxy is absent, the global proxy is still assigned at the end, and
            // it becomes null.
            xmlNode = configDoc.DocumentElement.SelectSingleNode("DefaultWebProxy");
            if (xmlNode != null)
            {
                XmlNode serverNode = xmlNode.SelectSingleNode("Server");
                XmlNode portNode = xmlNode.SelectSingleNode("Port");
                XmlNode userNameNode = xmlNode.SelectSingleNode("UserName");
                XmlNode passwordNode = xmlNode.SelectSingleNode("Password");

                defaultWebProxy = new WebProxy(serverNode.InnerText, int.Parse(portNode.InnerText));

                // A user name without a Password element gives credentials with an empty password;
                // a password without a user name is ignored.
                if (userNameNode != null)
                {
                    NetworkCredential credential = new NetworkCredential(userNameNode.InnerText, passwordNode == null ? "" : passwordNode.InnerText);
                    defaultWebProxy.Credentials = credential;
                }
            }

            XmlNodeList strategyNodeList = configDoc.DocumentElement.SelectNodes("HttpStrategy");

            // Each HttpStrategy element becomes one strategy, kept in document order; duplicate
            // names are all stored, but GetStrategy finds only the first.
            foreach (XmlElement strategyNode in strategyNodeList)
            {
                string name = strategyNode.GetAttribute("name");
                // Enum.Parse is case-sensitive here, so the Method text must match a
                // MethodConfiguration member name exactly or an ArgumentException is thrown.
                MethodConfiguration method = (MethodConfiguration)Enum.Parse(typeof(MethodConfiguration), strategyNode.SelectSingleNode("Method").InnerText);
                int timeout = int.Parse(strategyNode.SelectSingleNode("Timeout").InnerText);
                int interval = int.Parse(strategyNode.SelectSingleNode("Interval").InnerText);
                bool allowPartitalContent = bool.Parse(strategyNode.SelectSingleNode("AllowPartialContent").InnerText);
                int maxAutoRedirect = int.Parse(strategyNode.SelectSingleNode("MaximumAutomaticRedirections").InnerText);
                int numRetries = int.Parse(strategyNode.SelectSingleNode("MaximumAutoRetries").InnerText);
                string referer = null;
                string user_agent = null;
                XmlNode refererNode = strategyNode.SelectSingleNode("Referer");
                if (refererNode != null)
                {
                    referer = refererNode.InnerText;
                }

                XmlNode userAgentNode = strategyNode.SelectSingleNode("UserAgent");

                if (userAgentNode != null)
                {
                    user_agent = userAgentNode.InnerText;
                }

                // Interval has a floor of 10: a configured 5 becomes 10, while 250 stays 250.
                // HttpWebService sleeps this long between polls of pending requests.
                if (interval < 10)
                {
                    interval = 10;
                }

                HttpStrategyConfiguration strategy = new HttpStrategyConfiguration(name, method, timeout, interval, allowPartitalContent, maxAutoRedirect, numRetries, referer, user_agent);

                // An ExpectContentTypes element with no ContentTypePattern children leaves the
                // strategy rejecting every response.
                XmlNodeList patternNodes = strategyNode.SelectSingleNode("ExpectContentTypes").SelectNodes("ContentTypePattern");
                foreach (XmlElement patternNode in patternNodes)
                {
                    ContentTypePattern pattern = new ContentTypePattern(patternNode.InnerText);
                    strategy.AddContentTypePattern(pattern);
                }

                _strategies.Add(strategy);
            }

            System.Net.ServicePointManager.DefaultConnectionLimit = defaultConnetionLimit;
            System.Net.ServicePointManager.Expect100Continue = expect100Continue;
            System.Net.WebRequest.DefaultWebProxy = defaultWebProxy;

            return true;
        }

        public static IHttpSessionManager GetManager()
        {
            if (_sessionMgr == null)
            {
                _sessionMgr = new HttpSessionManager();
            }

            return _sessionMgr;
        }

        /// <summary>
        /// Linear search using string.Equals, which is ordinal and case-sensitive; a null name or
        /// an unknown name returns null.
        /// </summary>
        internal static HttpStrategyConfiguration GetStrategy(string name)
        {
            if (_strategies == null)
            {
                return null;
            }

            foreach (HttpStrategyConfiguration strategy in _strategies)
            {
                if (strategy.Name.Equals(name))
                {
                    return strategy;
                }
            }

            return null;
        }
    }
}
