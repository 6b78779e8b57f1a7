// Stand-in for the Python reaction service DA_ReactionSpawner polls: serves the reaction JSON file it is given at one address, re-read when the file changes.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace ReactionService
{
    public sealed class ReactionServer : IDisposable
    {
        public const string DefaultPrefix = "http://localhost:8000/current_status/";

        readonly HttpListener _listener = new HttpListener();
        readonly string _file;
        DateTime _readAt;
        byte[] _body;

        /// <summary>Starts serving `file` under `prefix` (an HttpListener prefix ending in '/').</summary>
        public ReactionServer(string file, string prefix = DefaultPrefix)
        {
            _file = Path.GetFullPath(file);
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            Task.Run(Serve);
        }

        public static int Main(string[] args)
        {
            if (args.Length < 1) { Console.Error.WriteLine("usage: ReactionService REACTION.json [PREFIX]"); return 2; }
            using var server = new ReactionServer(args[0], args.Length > 1 ? args[1] : DefaultPrefix);
            Console.WriteLine($"serving {args[0]} at {(args.Length > 1 ? args[1] : DefaultPrefix)} (Ctrl+C ends)");
            Task.Delay(-1).Wait();
            return 0;
        }

        async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch (Exception) { return; }
                byte[] body = Current();
                ctx.Response.StatusCode = body != null ? 200 : 404;
                ctx.Response.ContentType = "application/json";
                body ??= Encoding.UTF8.GetBytes("{}");
                ctx.Response.ContentLength64 = body.Length;
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        }

        /// <summary>The file's bytes, read again whenever its write time changes; null while it is missing.</summary>
        byte[] Current()
        {
            lock (_listener)
            {
                if (!File.Exists(_file)) return null;
                DateTime written = File.GetLastWriteTimeUtc(_file);
                if (_body == null || written != _readAt)
                {
                    try { _body = File.ReadAllBytes(_file); _readAt = written; } catch (IOException) { }
                }
                return _body;
            }
        }

        public void Dispose() => _listener.Close();
    }
}
