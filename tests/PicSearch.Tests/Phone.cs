using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using System.Text.RegularExpressions;
using SkiaSharp;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PicSearch.Tests
{
    /// <summary>
    /// A live image search service on loopback over pictures made here (cat01..cat45, dog1..dog3), reached by the
    /// app through http_proxy; each test starts with empty isolated storage.
    /// </summary>
    public abstract class Phone
    {
        private static readonly int Port = FreePort();
        private static readonly string Pictures = MakePictures();
        private static WebApplication service = ImageSearch.Service.Start(Port, Pictures);
        private static bool offline;

        static Phone() { }

        protected Phone()
        {
            IsolatedStorageFile.GetUserStoreForApplication().Remove();
        }

        protected static int Count(string screen, string pattern) => Regex.Matches(screen, pattern).Count;

        protected static IsolatedStorageFile Store => IsolatedStorageFile.GetUserStoreForApplication();

        /// <summary>
        /// The shell's output split into what it printed at the start and after each command. The line "offline"
        /// stops the service there, as when the network fails; it is started again at the end.
        /// </summary>
        protected static string[] Run(params string[] commands)
        {
            var output = new StringWriter();
            new PhoneShell.Shell(new Script(commands), output).Run();
            if (offline) service = ImageSearch.Service.Start(Port, Pictures);
            offline = false;
            return output.ToString().Split("\n> ");
        }

        /// <summary>Runs the commands with a service that answers every search with this body and has no pictures.</summary>
        protected static string[] RunAnswering(string body, params string[] commands)
        {
            Stop();
            service = WebApplication.Create();
            service.Urls.Add("http://127.0.0.1:" + Port);
            service.MapGet("/i", () => body);
            service.Start();
            string[] screens = Run(commands);
            Stop();
            service = ImageSearch.Service.Start(Port, Pictures);
            return screens;
        }

        private static void Stop() => System.Threading.Tasks.Task.Run(() => service.StopAsync()).Wait();

        protected static string[] Search(params string[] commands) =>
            Run(new[] { "text SearchTextBox cat", "key SearchTextBox Enter" }.Concat(commands).ToArray());

        /// <summary>The size the service's picture catN has: 160 to 640 wide.</summary>
        protected static string Size(int n) => (160 + n * 37 % 481) + "x" + (120 + n * 53 % 361);

        protected static void Put(string path, int width, int height)
        {
            Store.CreateDirectory(Path.GetDirectoryName(path));
            using var stream = Store.OpenFile(path, FileMode.Create);
            Encode(width, height).SaveTo(stream);
        }

        private class Script : StringReader
        {
            public Script(string[] commands) : base(string.Join("\n", commands)) { }

            public override string ReadLine()
            {
                string line = base.ReadLine();
                if (line != "offline") return line;
                Stop();
                offline = true;
                return base.ReadLine();
            }
        }

        private static SKData Encode(int width, int height)
        {
            using var bitmap = new SKBitmap(width, height);
            bitmap.Erase(new SKColor((byte)width, (byte)height, 90));
            return SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Jpeg, 90);
        }

        private static string MakePictures()
        {
            string folder = Directory.CreateTempSubdirectory("pictures").FullName;
            foreach (int n in Enumerable.Range(1, 45))
                File.WriteAllBytes(Path.Combine(folder, $"cat{n:00}.jpg"), Encode(160 + n * 37 % 481, 120 + n * 53 % 361).ToArray());
            foreach (int n in Enumerable.Range(1, 3))
                File.WriteAllBytes(Path.Combine(folder, $"dog{n}.jpg"), Encode(200, 150).ToArray());
            return folder;
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + port);
            return port;
        }
    }
}
