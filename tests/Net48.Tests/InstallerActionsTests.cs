/*
 * Tests for .NET Framework installer custom actions. SendRegistrationTests run the
 * SendRegistration installer with an XmlInfoList parameter and capture the HTTP request it sends
 * by making a loopback TCP listener the default web proxy. UninstallActionTests call uninstall
 * custom actions with a Session built from custom action data and check what they write to the
 * console. Both classes change process-wide state, the default proxy and Console.Out, and restore
 * it in finally blocks.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Autodesk.CustomActions;
using CSharpCustomActions;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace Net48.Tests
{
    public class SendRegistrationTests
    {
        // Runs Install as the installer engine does and returns the body that reached the proxy.
        static string InstallThroughProxy(string xmlInfoList)
        {
            // Port 0 binds a free loopback port; the chosen port is read back for the proxy
            // address below.
            TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            // A background task accepts a single connection and reads it until the whole request
            // has arrived, while Install runs on this thread.
            Task<string> received = Task.Run(() =>
            {
                using (TcpClient client = proxy.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    byte[] buffer = new byte[4096];
                    string text = "";
                    // Reading goes on while the blank line ending the headers is missing, or while
                    // fewer bytes follow it than Content-Length declares; the offset 16 skips the
                    // "Content-Length: " text to reach the number.
                    while (!text.Contains("\r\n\r\n") || text.Length - text.IndexOf("\r\n\r\n") - 4
                        < int.Parse(text.Substring(text.IndexOf("Content-Length: ") + 16).Split('\r')[0]))
                        text += Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
                    // A 200 reply with an empty body lets the sender's request complete normally.
                    byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    stream.Write(reply, 0, reply.Length);
                    // Returns the request line and the body joined by "|"; a request sent through
                    // a proxy carries the absolute target URL in its request line, so the tests
                    // can check the destination.
                    return text.Split('\n')[0].Trim() + "|" + text.Substring(text.IndexOf("\r\n\r\n") + 4);
                }
            });
            IWebProxy saved = WebRequest.DefaultWebProxy;
            // Pointing the default proxy at the listener sends the installer's request here
            // instead of over the network.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)proxy.LocalEndpoint).Port);
            try
            {
                Install(xmlInfoList);
                // Waits up to 30 seconds for the captured request so that a request that never
                // arrives fails the test instead of hanging it.
                Assert.True(received.Wait(TimeSpan.FromSeconds(30)));
                return received.Result;
            }
            finally
            {
                WebRequest.DefaultWebProxy = saved;
                proxy.Stop();
            }
        }

        /// <summary>
        /// The parameter is set only when given, which lets a test run Install with it missing; the
        /// empty Hashtable stands for the installer's saved state.
        /// </summary>
        static void Install(string xmlInfoList)
        {
            SendRegistration installer = new SendRegistration();
            installer.Context = new InstallContext();
            if (xmlInfoList != null)
                installer.Context.Parameters["XmlInfoList"] = xmlInfoList;
            installer.Install(new Hashtable());
        }

        [Fact]
        public void Install_posts_tag_info_pairs_as_a_form()
        {
            // Each Tag/Info pair becomes a form field named by the tag in lower case, with a
            // percent-encoded value (space as %20), posted in list order.
            string request = InstallThroughProxy("<XmlInfo Tag=\"Name\" Info=\"Ann Lee\" Type=\"s\"/><XmlInfo Tag=\"Company\" Info=\"Acme\" Type=\"s\"/>");

            Assert.Equal("POST http://www.product-registration.example/cgi-bin/newform_proc.pl/dmserver_reg HTTP/1.1|name=Ann%20Lee&company=Acme", request);
        }

        [Fact]
        public void Parsing_skips_entries_without_info_and_stops_at_an_unclosed_tag()
        {
            // The entry with empty Info is skipped, an entry without Type is still sent, and the
            // final tag that never closes ends parsing, so only the email field is posted, its "@"
            // encoded as %40.
            string request = InstallThroughProxy("<XmlInfo Tag=\"Empty\" Info=\"\" Type=\"s\"/> <XmlInfo Tag=\"Email\" Info=\"a@b.example\"/><XmlInfo Tag=\"Open\" Info=\"x\"");

            Assert.EndsWith("|email=a%40b.example", request);
        }

        [Fact]
        public void Missing_parameter_fails_with_the_localized_text()
        {
            // Without the parameter, Install throws InstallException whose message is the
            // localized resource text, which names the missing parameter.
            InstallException error = Assert.Throws<InstallException>(() => Install(null));

            Assert.Equal(Resources.GetString("ErrorInfoList"), error.Message);
            Assert.Contains("XmlInfoList", error.Message);
        }

        [Fact]
        public void A_send_failure_does_not_block_the_install()
        {
            // Binding and then stopping a listener yields a port with nothing listening, so the
            // proxied send fails to connect.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            IWebProxy saved = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
            try
            {
                // The test passes if Install returns without throwing despite the failed send.
                Install("<XmlInfo Tag=\"Name\" Info=\"Ann\" Type=\"s\"/>");
            }
            finally
            {
                WebRequest.DefaultWebProxy = saved;
            }
        }
    }

    [Collection("Console")]
    public class UninstallActionTests
    {
        /// <summary>
        /// Console.Out is captured so the action's log can be checked; each action must still
        /// return Success, and the writer is restored even when the assertion fails.
        /// </summary>
        static string Run(Func<Session, ActionResult> action, string customActionData)
        {
            TextWriter saved = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                Assert.Equal(ActionResult.Success, action(new Session(customActionData)));
            }
            finally
            {
                Console.SetOut(saved);
            }
            return log.ToString();
        }

        [Fact]
        public void DeleteAutodeskDMVirtualDir_reads_its_properties_and_succeeds_without_a_metabase()
        {
            // The properties are read from the custom action data and logged; the metabase lookup
            // then fails and is logged as an exception, yet the action still reports success.
            string log = Run(CustomActions.DeleteAutodeskDMVirtualDir, "VIRTUALDIRECTORY=app;IISWEBSITENAME=Site");

            Assert.Contains("Extracted Property VIRTUALDIRECTORY value is app", log);
            Assert.Contains("Extracted Property IISWEBSITENAME value is Site", log);
            Assert.Contains("Exception occured", log);
        }

        [Fact]
        public void DeleteAutodeskDMVirtualDir_with_an_empty_directory_never_touches_the_metabase()
        {
            // With an empty directory name the action logs the empty value and skips the site
            // lookup entirely, so no exception is logged.
            string log = Run(CustomActions.DeleteAutodeskDMVirtualDir, "VIRTUALDIRECTORY=;IISWEBSITENAME=Site");

            Assert.Contains("Extracted Property VIRTUALDIRECTORY value is " + Environment.NewLine, log);
            Assert.DoesNotContain("GetIISWebSiteByName", log);
            Assert.DoesNotContain("Exception", log);
        }

        [Fact]
        public void DeleteATCWebSite_reads_the_site_name_and_logs_the_metabase_failure()
        {
            // DeleteATCWebSite logs the site name it read and then its failure to delete the site,
            // while still returning Success.
            string log = Run(CustomActions.DeleteATCWebSite, "VIRTUALDIRECTORY=app;IISWEBSITENAME=Site");

            Assert.Contains("Extracted Property IISWEBSITENAME value is Site", log);
            Assert.Contains("Failed in DeleteSite with the following exception:", log);
        }
    }
}
