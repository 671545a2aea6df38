// Stand-in for the config, SEM and analytics servers that PrintSetup asks, which can't be had
// here. It serves one data folder on http://127.0.0.1:PORT/:
//   GET  /pull/record/getDownloadUrl?exeName=X  record X's "downloadUrl" as a DownloaDataModel
//   GET  /pull/record/getSemInfo?exeName=X      record X's "sem" object, {} with no record
//   POST /push/record/event                     appends the body as one line to events.log
//   GET  any other path                         the file at that path under the data folder
// Records live in records.json: { "exe name": { "downloadUrl": "...", "sem": { ... } } }.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SemServer
{
    public class SemServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _dataDir;

        public SemServer(string dataDir, int port)
        {
            _dataDir = Path.GetFullPath(dataDir);
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public string EventsPath => Path.Combine(_dataDir, "events.log");

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(context.Request, context.Response);
                }
                catch (Exception ex)
                {
                    context.Response.StatusCode = 500;
                    Write(context.Response, ex.Message);
                }
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath;
            if (request.HttpMethod == "POST" && path == "/push/record/event")
            {
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                File.AppendAllText(EventsPath, body.Replace("\r", "").Replace("\n", "") + "\n");
                Write(response, "{\"Succ\":true}");
                return;
            }
            if (path == "/pull/record/getDownloadUrl" || path == "/pull/record/getSemInfo")
            {
                JObject record = FindRecord(request.QueryString["exeName"]);
                if (path == "/pull/record/getSemInfo")
                {
                    Write(response, (record?["sem"] ?? new JObject()).ToString(Formatting.None));
                    return;
                }
                var answer = new JObject
                {
                    ["Succ"] = record != null,
                    ["StatusCode"] = record != null ? 200 : 404,
                    ["Msg"] = record != null ? "ok" : "no record for this exe name",
                    ["Data"] = (string)record?["downloadUrl"],
                    ["Time"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                };
                Write(response, answer.ToString(Formatting.None));
                return;
            }
            string file = Path.GetFullPath(Path.Combine(_dataDir, Uri.UnescapeDataString(path).TrimStart('/')));
            if (request.HttpMethod != "GET" || !File.Exists(file))
            {
                response.StatusCode = 404;
                Write(response, "not found");
                return;
            }
            byte[] bytes = File.ReadAllBytes(file);
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private JObject FindRecord(string exeName)
        {
            string recordsPath = Path.Combine(_dataDir, "records.json");
            if (string.IsNullOrEmpty(exeName) || !File.Exists(recordsPath))
            {
                return null;
            }
            return JObject.Parse(File.ReadAllText(recordsPath))[exeName] as JObject;
        }

        private static void Write(HttpListenerResponse response, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            response.ContentType = "application/json; charset=utf-8";
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: SemServer.exe DATA_DIR PORT");
                return;
            }
            var server = new SemServer(args[0], int.Parse(args[1]));
            server.Start();
            Console.WriteLine($"SemServer: serving {args[0]} on http://127.0.0.1:{args[1]}/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
