/*
 * Runs each test against a live copy of the site. The constructor starts the serve script and
 * polls until it answers, and Dispose stops it; since xUnit makes a new instance per test, every
 * test gets its own server. Requests go through Get, which turns HTTP error statuses into ordinary
 * responses, and VisitorCookie pulls the visitor id out of a Set-Cookie header.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests
{
    // Starts the site as the README does (web/serve) on free loopback ports, and stops it by its id.
    public class WebTests : IDisposable
    {
        /// <summary>
        /// Collects every line the server prints, which fills the failure messages when the site
        /// does not start or stop.
        /// </summary>
        private readonly StringBuilder log = new StringBuilder();
        private readonly Process server;
        private readonly int port = FreePort();

        public WebTests()
        {
            string serve = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../web/serve"));
            ProcessStartInfo info = new ProcessStartInfo("bash", "\"" + serve + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.EnvironmentVariables["PORT"] = this.port.ToString();
            // The web server and the FastCGI side each need their own port, so a second free port
            // is picked.
            info.EnvironmentVariables["FASTCGI_PORT"] = FreePort().ToString();
            this.server = Process.Start(info);
            this.server.OutputDataReceived += (sender, e) => this.Log(e.Data);
            this.server.ErrorDataReceived += (sender, e) => this.Log(e.Data);
            this.server.BeginOutputReadLine();
            this.server.BeginErrorReadLine();

            // Polls every half second for up to three minutes, and fails early with the server log
            // if the script exits.
            DateTime deadline = DateTime.Now.AddMinutes(3);
            while (!this.Serves())
            {
                Assert.True(DateTime.Now < deadline && !this.server.HasExited, "the site did not start:\n" + this.log);
                Thread.Sleep(500);
            }
        }

        public void Dispose()
        {
            // Sends SIGTERM to the script by process id, then allows thirty seconds for it to end.
            Process.Start("kill", "-TERM " + this.server.Id).WaitForExit();
            Assert.True(this.server.WaitForExit(30000), this.log.ToString());
        }

        private void Log(string line)
        {
            // Output and error lines arrive through separate asynchronous readers, so each append
            // is locked.
            lock (this.log)
                this.log.AppendLine(line);
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose an unused loopback port. The listener is stopped at
            // once so that the server can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private bool Serves()
        {
            // No response means no connection yet, and 502 Bad Gateway means the front server
            // answers but the application behind it does not. Any other status counts as running.
            using (HttpWebResponse response = this.Get("/PrecompiledApp.config", null))
                return response != null && response.StatusCode != HttpStatusCode.BadGateway;
        }

        private HttpWebResponse Get(string path, string cookie)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + this.port + path);
            if (cookie != null)
                request.Headers.Add(HttpRequestHeader.Cookie, cookie);
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                // A WebException for a status such as 404 or 500 still carries the response. When
                // no connection could be made it is null, which Serves treats as not yet running.
                return (HttpWebResponse)e.Response;
            }
        }

        private static string VisitorCookie(HttpWebResponse response)
        {
            // Takes the amSessionId value up to the next semicolon or comma, since one header may
            // hold several cookies separated by commas.
            Match visitor = Regex.Match(response.Headers["Set-Cookie"] ?? "", @"amSessionId=([^;,]*)");
            return visitor.Success ? visitor.Groups[1].Value : null;
        }

        [Fact]
        public void ANewVisitorGetsAnIdCookieThatANewSessionKeeps()
        {
            string visitor;
            using (HttpWebResponse first = this.Get("/servererror.aspx", null))
                visitor = VisitorCookie(first);
            // A new visitor's id is the decimal form of a random 64-bit number, so only digits are
            // allowed.
            Assert.Matches(@"^\d+$", visitor);

            // Sending the id back starts a new session, because no ASP.NET_SessionId was sent, but
            // no new visitor id is issued because the cookie is present.
            using (HttpWebResponse returning = this.Get("/servererror.aspx", "amSessionId=" + visitor))
            {
                Assert.Equal(HttpStatusCode.OK, returning.StatusCode);
                Assert.Contains("ASP.NET_SessionId=", returning.Headers["Set-Cookie"]);
                Assert.Null(VisitorCookie(returning));
            }
        }

        [Fact]
        public void AnErrorIsShownWithItsSummaryAndDetails()
        {
            string page;
            // A view state that cannot be read makes the page fail. The error is handled by a
            // transfer to servererror.aspx, so the response is still 200.
            using (HttpWebResponse response = this.Get("/servererror.aspx?__VIEWSTATE=zz%3D%3D", null))
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                page = new StreamReader(response.GetResponseStream()).ReadToEnd();
            }

            // The summary paragraph must equal the text after "Exception: " on the first line of
            // the details block, since the summary is cut from there.
            Match shown = Regex.Match(page, @"<p>(.+)</p>\s*<pre>[\w.]+Exception: (.+)\n");
            Assert.True(shown.Success, page);
            Assert.Equal(shown.Groups[1].Value, shown.Groups[2].Value);
        }
    }
}
