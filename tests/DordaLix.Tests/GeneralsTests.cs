/*
 * Tests GetVersionFile against files in a temporary folder, and DownloadFile against a one-shot
 * local HTTP listener and against a port with no listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace DordaLix.Tests
{
    static class Ports
    {
        // A loopback port that nothing listens on.
        public static int Closed()
        {
            // Port 0 lets the system choose a free port, and stopping the listener frees it again.
            TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
            Listener.Start();
            int Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
            Listener.Stop();
            return Port;
        }
    }

    public class GeneralsTests
    {
        [Fact]
        public void GetVersionFileFindsTheLastSetupZip()
        {
            string Folder = Path.Combine(Path.GetTempPath(), "DordaLixTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, "setup_1.0.5.75.zip"), "");
            File.WriteAllText(Path.Combine(Folder, "SETUP_1.0.5.76.zip"), "");
            File.WriteAllText(Path.Combine(Folder, "update_1.0.5.77.zip"), "");

            // update_ is filtered out by prefix, and the two setup files compare with case
            // ignored, so 76 sorts last. A prefix with no match, or a folder that doesn't exist,
            // returns the given default.
            Assert.Equal(Path.Combine(Folder, "SETUP_1.0.5.76.zip"), Generals.GetVersionFile(Folder, "*.zip", "", "setup"));
            Assert.Equal("", Generals.GetVersionFile(Folder, "*.zip", "", "client"));
            Assert.Equal("none", Generals.GetVersionFile(Path.Combine(Folder, "Version"), "*.zip", "none", "setup"));
        }

        [Fact]
        public async Task DownloadFileSavesWhatTheServerSends()
        {
            int Port = Ports.Closed();
            string FilePath = Path.GetTempFileName();
            byte[] Data = { 80, 75, 3, 4, 1, 2, 3 };
            using (HttpListener Listener = new HttpListener())
            {
                Listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
                Listener.Start();
                // Answers exactly one request with the bytes in Data.
                Task Serve = Listener.GetContextAsync().ContinueWith(t =>
                {
                    t.Result.Response.OutputStream.Write(Data, 0, Data.Length);
                    t.Result.Response.Close();
                });

                Assert.True(await Generals.DownloadFile(new Uri("http://127.0.0.1:" + Port + "/Client/1.0.5.76.zip"), FilePath));
                // Awaited before the listener is disposed, so the response is fully written first.
                await Serve;
            }
            Assert.Equal(Data, File.ReadAllBytes(FilePath));
        }

        [Fact]
        public async Task DownloadFileFailsWhenNoServerAnswers()
        {
            // Connecting to a port with no listener throws inside DownloadFile, and the method
            // turns that into false.
            Assert.False(await Generals.DownloadFile(new Uri("http://127.0.0.1:" + Ports.Closed() + "/1.0.5.76.zip"), Path.GetTempFileName()));
        }
    }
}
