/*
 * Checks three standalone helpers: LogHelper configured from a temporary log4net file, IniHelp
 * reading and writing keys in a temporary INI file, and TcpClientHelper talking to a loopback
 * TcpListener. Each test creates its own files or port and removes them in a finally block.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DriverManager;
using Xunit;

namespace DriverManager.Tests
{
    /// <summary>
    /// Logging, INI access and the TCP client helper.
    /// </summary>
    public class HelperTests
    {
        [Fact]
        public void LogConfigureWritesLogsAndRemovesOldFiles()
        {
            // Remembers whether Logs already existed, so the cleanup deletes the folder only if
            // this test created it.
            bool hadLogs = Directory.Exists("Logs");
            Directory.CreateDirectory("Logs");
            var old = Path.Combine("Logs", "old.log");
            var log = Path.Combine("Logs", "test.log");
            File.WriteAllText(old, "old");
            // Backdating both times makes the file ten days old, past the 7 given to Configure,
            // and the test expects Configure to delete it.
            File.SetCreationTime(old, DateTime.Now.AddDays(-10));
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-10));
            var config = Path.Combine(Path.GetTempPath(), "dm-log4net-" + Guid.NewGuid().ToString("N") + ".config");
            // A minimal log4net configuration: one file appender that writes the level and message
            // to Logs/test.log.
            File.WriteAllText(config, "<log4net><appender name=\"f\" type=\"log4net.Appender.FileAppender\"><file value=\"Logs/test.log\" />"
                + "<layout type=\"log4net.Layout.PatternLayout\"><conversionPattern value=\"%level %message%newline\" /></layout></appender>"
                + "<root><level value=\"ALL\" /><appender-ref ref=\"f\" /></root></log4net>");
            try
            {
                LogHelper.Configure(config, 7);
                // The logged line carries the outer exception's message after LastException and
                // the inner exception's message after Exception.
                LogHelper.Error("open failed", new Exception("A", new Exception("B")));

                Assert.False(File.Exists(old));
                Assert.Contains("ERROR open failed-LastException:A-Exception:B", File.ReadAllText(log));
            }
            finally
            {
                // Closes the file appender and leaves logging unconfigured, as the tests found it.
                log4net.LogManager.GetRepository().ResetConfiguration();
                File.Delete(config);
                File.Delete(log);
                if (!hadLogs)
                    Directory.Delete("Logs", true);
            }
        }

        [Fact]
        public void IniWriteThenRead()
        {
            var file = Path.Combine(Path.GetTempPath(), "dm-" + Guid.NewGuid().ToString("N") + ".ini");
            try
            {
                IniHelp.WriteString("Pump", "Speed", "120", file);
                IniHelp.WriteString("Pump", "名称", "泵一", file);
                // A second write to the same key replaces its value rather than adding another
                // entry.
                IniHelp.WriteString("Pump", "Speed", "80", file);
                Assert.Equal("80", IniHelp.GetString("Pump", "Speed", "x", file));
                // Non-ASCII keys and values round-trip unchanged.
                Assert.Equal("泵一", IniHelp.GetString("Pump", "名称", "x", file));
                // A section that does not exist returns the supplied default.
                Assert.Equal("x", IniHelp.GetString("Valve", "Speed", "x", file));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void TcpClientHelperConnectsSendsReceivesAndClosesQuietly()
        {
            // Port 0 lets the system pick a free port, which is then read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new TcpClientHelper("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            string received = null;
            bool connected = false, disconnected = false;
            client.OnConnected += (s, e) => connected = true;
            client.AddDataReceivedHandler((s, e) => received = e.ReceivedMsg);
            client.AddDisconnectedHandler((s, e) => disconnected = true);

            Assert.True(client.Connect());
            // OnConnected is raised before Connect returns.
            Assert.True(connected);
            using (var server = listener.AcceptSocket())
            {
                Assert.True(client.Send("ping"));
                var buffer = new byte[4];
                Assert.Equal(4, server.Receive(buffer));
                Assert.Equal("ping", Encoding.ASCII.GetString(buffer));
                server.Send(Encoding.ASCII.GetBytes("pong"));
                // Data reaches the handler through the client's own receive path, so the test
                // polls rather than asserting at once.
                Assert.True(Poll.Until(() => received == "pong"));
                client.Close();
            }
            listener.Stop();
            Assert.False(client.Connected);
            // A Close made locally does not raise the disconnected handler.
            Assert.False(disconnected);
        }
    }
}
