/*
 * Test fixture that runs SemServer on a new temporary data folder and a free loopback port, then
 * sets SetupInfo.Current.SemHost to it. WriteData fills that folder and replaces BASE/ with the
 * live base URL, so records can point back at the server. Dispose stops the server and deletes the
 * folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using PrintSetup.Common;

namespace PrintSetup.Tests
{
    /// <summary>
    /// Starts the stand-in server of stubs/SemServer on a data folder of its own and points
    /// SetupInfo at it.
    /// </summary>
    public class SemServerFixture : IDisposable
    {
        public readonly string DataDir = Path.Combine(Path.GetTempPath(), "PrintSetupTests-" + Guid.NewGuid().ToString("N"));
        public readonly string BaseUrl;
        public readonly SemServer.SemServer Server;

        public SemServerFixture()
        {
            // Port 0 lets the system choose a free port; the probe stops at once so that
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port + "/";

            Directory.CreateDirectory(Path.Combine(DataDir, "config"));
            Server = new SemServer.SemServer(DataDir, port);
            Server.Start();
            SetupInfo.Current.Init(info => info.SemHost = BaseUrl);
        }

        public void WriteData(string name, string text)
        {
            File.WriteAllText(Path.Combine(DataDir, name), text.Replace("BASE/", BaseUrl));
        }

        // 清空 ApplicationData 下的文件夹
        public static void CleanFolder(string folderName)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), folderName);
            // Creating the folder first lets a folder that never existed be cleaned without an
            // exception; subfolders are left in place.
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(folder))
            {
                File.Delete(file);
            }
        }

        public void Dispose()
        {
            Server.Stop();
            Directory.Delete(DataDir, true);
        }
    }
}
