// Stand-in for the two servers the clients talk to, on 127.0.0.1 only:
// - the licence API under /UserApplications/ (AuthApiClient of either auth library). It never grants
//   anything: a request that arrives whole gets the failed status (Error) with a message naming what
//   it received; no bearer token gives 401, a missing hardwareId or parameter header 400, a wrong
//   method 405 and an unknown endpoint 404. A "StubUserMessage" request header is echoed back as the
//   reply's UserMessage.
// - the launcher's updates server: GET of a path relative to the root returns that file of the
//   updates folder, 404 otherwise.
// Usage: dotnet run --project stubs/Servers -- [port (0 = free port)] [updates folder]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Servers
{
    public sealed class StubServers : IDisposable
    {
        // endpoint -> method, required parameter headers, optional parameter headers
        private static readonly Dictionary<string, (string Method, string[] Required, string[] Optional)> Endpoints = new()
        {
            [""] = ("GET", new string[0], new[] { "versions" }),
            ["files"] = ("GET", new[] { "buckets" }, new string[0]),
            ["versions"] = ("GET", new[] { "bucketId" }, new string[0]),
            ["updateHardwareId"] = ("POST", new[] { "applicationId" }, new string[0]),
            ["canUse"] = ("GET", new[] { "applicationId" }, new[] { "addonIds", "sessionId" }),
            ["session"] = ("POST", new[] { "applicationId", "sessionId" }, new string[0]),
            ["closeSession"] = ("POST", new[] { "applicationId", "sessionId" }, new string[0]),
            ["signGoogleRequest"] = ("POST", new string[0], new string[0]),
        };

        private const string ApiPrefix = "/UserApplications/";

        private readonly HttpListener _listener = new();
        private readonly string _updatesFolder;

        public Uri BaseAddress { get; }
        public Uri ApiAddress => new(BaseAddress, ApiPrefix.TrimStart('/'));

        private StubServers(int port, string updatesFolder)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            _updatesFolder = updatesFolder == null ? null : Path.GetFullPath(updatesFolder);
            BaseAddress = new Uri($"http://127.0.0.1:{port}/");
            _listener.Prefixes.Add(BaseAddress.ToString());
            _listener.Start();
            _ = Task.Run(Serve);
        }

        /// <summary>Starts both servers on 127.0.0.1 (port 0 picks a free one); dispose to stop.</summary>
        public static StubServers Start(int port = 0, string updatesFolder = null) => new(port, updatesFolder);

        public static void Main(string[] args)
        {
            using var servers = Start(args.Length > 0 ? int.Parse(args[0]) : 0, args.Length > 1 ? args[1] : null);
            Console.WriteLine("licence API: " + servers.ApiAddress);
            Console.WriteLine("updates:     " + servers.BaseAddress + (servers._updatesFolder == null ? " (no folder given)" : " <- " + servers._updatesFolder));
            Console.WriteLine("Ctrl+C to stop");
            Thread.Sleep(Timeout.Infinite);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var path = context.Request.Url.AbsolutePath;
                var (status, body, type) = path.StartsWith(ApiPrefix)
                    ? AnswerApi(context.Request, Uri.UnescapeDataString(path.Substring(ApiPrefix.Length)))
                    : AnswerFile(context.Request, Uri.UnescapeDataString(path.TrimStart('/')));
                response.StatusCode = status;
                response.ContentType = type;
                response.OutputStream.Write(body);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }

        private static (int, byte[], string) AnswerApi(HttpListenerRequest request, string endpoint)
        {
            if (!Endpoints.TryGetValue(endpoint, out var spec))
                return Refuse(404, "unknown endpoint: " + endpoint);
            if (request.HttpMethod != spec.Method)
                return Refuse(405, $"{endpoint} takes {spec.Method}, got {request.HttpMethod}");

            var auth = request.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ") || auth.Length == "Bearer ".Length)
                return Refuse(401, "no bearer token");

            var received = new List<string> { "token=" + auth.Substring("Bearer ".Length) };
            foreach (var name in new[] { "hardwareId" }.Concat(spec.Required))
            {
                if (request.Headers[name] == null)
                    return Refuse(400, "missing header: " + name);
                received.Add(name + "=" + request.Headers[name]);
            }
            foreach (var name in spec.Optional.Where(n => request.Headers[n] != null))
                received.Add(name + "=" + request.Headers[name]);
            if (request.HasEntityBody)
                received.Add("body=" + new StreamReader(request.InputStream, request.ContentEncoding).ReadToEnd());

            return Refuse(200, $"refused: {request.HttpMethod} {request.Url.AbsolutePath}; {string.Join("; ", received)}", request.Headers["StubUserMessage"]);
        }

        /// <summary>A ResponseBase reply with the failed status (Error = 1) and the server's UTC time.</summary>
        private static (int, byte[], string) Refuse(int status, string error, string userMessage = null)
        {
            var reply = new { Status = 1, ErrorMessage = error, UserMessage = userMessage, UtcTime = DateTime.UtcNow };
            return (status, JsonSerializer.SerializeToUtf8Bytes(reply), "application/json");
        }

        private (int, byte[], string) AnswerFile(HttpListenerRequest request, string relativePath)
        {
            var file = _updatesFolder == null ? null : Path.GetFullPath(Path.Combine(_updatesFolder, relativePath));
            if (request.HttpMethod != "GET" || file == null || !file.StartsWith(_updatesFolder + Path.DirectorySeparatorChar) || !File.Exists(file))
                return (404, Encoding.UTF8.GetBytes("not found: " + relativePath), "text/plain");
            return (200, File.ReadAllBytes(file), "application/octet-stream");
        }

        public void Dispose() => _listener.Close();
    }
}
