/*
 * Runs one download or one web-service call from the command line using a strategy named in an XML
 * configuration. Configurator.Config must accept the document before GetManager is asked for the
 * shared session manager. Download mode prints each new percentage from ProgressChanged and
 * invokes with no cancellation. Call mode sends the optional fifth argument as a UTF-8 body and
 * prints the reply as UTF-8 text. The exit code is 0 on success, 1 when the configuration is
 * rejected or the session fails, and 2 for wrong usage.
 */
using System;
using System.Text;
using System.Threading;
using System.Xml;

namespace SymeLio.Example
{
    /// <summary>
    /// Tries the library from the command line:
    ///   Example.exe &lt;config.xml&gt; download &lt;strategy&gt; &lt;url&gt; &lt;file&gt;
    ///   Example.exe &lt;config.xml&gt; call &lt;strategy&gt; &lt;url&gt; [&lt;body&gt;]
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            // Download needs exactly five arguments, while call accepts four or five, the fifth
            // being the body.
            bool download = args.Length == 5 && args[1] == "download";
            bool call = (args.Length == 4 || args.Length == 5) && args[1] == "call";
            if (!download && !call)
            {
                Console.Error.WriteLine("Usage: Example.exe <config.xml> download <strategy> <url> <file>");
                Console.Error.WriteLine("       Example.exe <config.xml> call <strategy> <url> [<body>]");
                return 2;
            }

            XmlDocument config = new XmlDocument();
            config.Load(args[0]);
            if (!Configurator.Config(config))
            {
                Console.Error.WriteLine("The configuration " + args[0] + " was rejected.");
                return 1;
            }

            IHttpSessionManager manager = Configurator.GetManager();
            if (download)
            {
                IHttpDownload session = manager.CreateDownload(args[2]);
                // Starting at -1 means a first report of 0 still prints. After that a line prints
                // only when the value changes, so repeated reports of one percentage give one
                // line.
                int shown = -1;
                session.ProgressChanged += delegate(object sender, HttpProgressEventArgs e)
                {
                    if (e.Percent != shown)
                    {
                        shown = e.Percent;
                        Console.WriteLine(shown + "%");
                    }
                };

                if (!session.Invoke(args[3], args[4], CancellationToken.None))
                {
                    Console.Error.WriteLine("Download failed: " + session.GetLastErrorMessage());
                    return 1;
                }

                Console.WriteLine("Downloaded " + args[3] + " to " + args[4]);
                return 0;
            }

            IHttpService service = manager.CreateWebService(args[2]);
            // With no fifth argument the body is null, while an empty fifth argument gives an
            // empty array.
            byte[] body = args.Length == 5 ? Encoding.UTF8.GetBytes(args[4]) : null;
            byte[] response = service.Invoke(args[3], body);
            // A null reply marks failure, and GetLastErrorMessage holds the reason.
            if (response == null)
            {
                Console.Error.WriteLine("Call failed: " + service.GetLastErrorMessage());
                return 1;
            }

            Console.WriteLine(Encoding.UTF8.GetString(response));
            return 0;
        }
    }
}
