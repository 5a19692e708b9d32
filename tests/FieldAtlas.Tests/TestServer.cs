using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

// An HTTP listener on 127.0.0.1 with a free port. Records every request and answers from a lambda.
// Usage: using (var s = new TestServer(r => TestServer.Reply(200, "{\"ok\":true}"))) { ... s.Url ... s.Requests ... }
public sealed class TestServer : IDisposable
{
    public sealed class Request
    {
        public string Method;
        public string Path;          // path without query, e.g. "/api/companion/live"
        public string Query;         // raw query including '?', or ""
        public string Body;
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class Response
    {
        public int Status = 200;
        public string Body = "";
        public string ContentType = "application/json";
        public byte[] Bytes;         // when set, sent instead of Body
    }

    readonly HttpListener listener = new HttpListener();
    readonly Func<Request, Response> handler;
    readonly List<Request> requests = new List<Request>();
    readonly Thread thread;

    public readonly int Port;
    /// <summary>Base address without trailing slash, e.g. "http://127.0.0.1:50123".</summary>
    public readonly string Url;

    public TestServer(Func<Request, Response> handler)
    {
        this.handler = handler;
        for (int attempt = 0; ; attempt++)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            try
            {
                listener.Prefixes.Clear();
                listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
                listener.Start();
                break;
            }
            catch (HttpListenerException) when (attempt < 5) { }
        }
        Url = "http://127.0.0.1:" + Port;
        thread = new Thread(Loop) { IsBackground = true };
        thread.Start();
    }

    public static Response Reply(int status, string body, string contentType = "application/json")
    {
        return new Response { Status = status, Body = body ?? "", ContentType = contentType };
    }

    /// <summary>A snapshot of the requests received so far.</summary>
    public List<Request> Requests { get { lock (requests) return new List<Request>(requests); } }

    void Loop()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch { return; }
            try
            {
                var request = new Request
                {
                    Method = context.Request.HttpMethod,
                    Path = context.Request.Url.AbsolutePath,
                    Query = context.Request.Url.Query ?? ""
                };
                foreach (string key in context.Request.Headers.AllKeys)
                    request.Headers[key] = context.Request.Headers[key];
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    request.Body = reader.ReadToEnd();
                lock (requests) requests.Add(request);
                Response response;
                try { response = handler(request) ?? Reply(404, ""); }
                catch (Exception error) { response = Reply(500, error.Message, "text/plain"); }
                var bytes = response.Bytes ?? Encoding.UTF8.GetBytes(response.Body ?? "");
                context.Response.StatusCode = response.Status;
                context.Response.ContentType = response.ContentType;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.OutputStream.Close();
            }
            catch
            {
                try { context.Response.Abort(); } catch { }
            }
        }
    }

    public void Dispose()
    {
        try { listener.Stop(); } catch { }
        try { listener.Close(); } catch { }
    }
}

// A temporary folder removed on Dispose.
public sealed class TempDir : IDisposable
{
    public readonly string Path;

    public TempDir()
    {
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "fa-test-" + Guid.NewGuid().ToString("N").Substring(0, 12));
        Directory.CreateDirectory(Path);
    }

    /// <summary>Full path of a file or folder inside this one.</summary>
    public string this[string name] { get { return System.IO.Path.Combine(Path, name); } }

    /// <summary>Writes a file (creating its folders) and returns its full path.</summary>
    public string Write(string name, string text)
    {
        var file = this[name];
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
        File.WriteAllText(file, text);
        return file;
    }

    public void Dispose()
    {
        for (int i = 0; i < 3; i++)
        {
            try { if (Directory.Exists(Path)) Directory.Delete(Path, true); return; }
            catch { Thread.Sleep(100); }
        }
    }
}

// Runs one of the built programs (bin/ at the repository root) through its launcher, as users do,
// as a child process.
public static class TestProgram
{
    /// <summary>The repository's bin/ folder, found by walking up from the test assembly.</summary>
    public static string Bin
    {
        get
        {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(System.IO.Path.Combine(dir.FullName, "FieldAtlas.slnx")))
                    return System.IO.Path.Combine(dir.FullName, "bin");
            throw new DirectoryNotFoundException("Repository bin/ not found above the test assembly.");
        }
    }

    public sealed class Result { public int ExitCode; public string Output = "", Error = ""; }

    /// <summary>
    /// Starts "bin/NAME bin/EXE args" (EXE e.g. "Field-Atlas-Solo.exe", NAME its launcher). Standard input
    /// is left open: the caller drives and disposes the process.
    /// </summary>
    public static System.Diagnostics.Process Start(string exe, string args, IDictionary<string, string> env = null, string workingDirectory = null)
    {
        var info = new System.Diagnostics.ProcessStartInfo(System.IO.Path.Combine(Bin, System.IO.Path.GetFileNameWithoutExtension(exe)), "--debug \"" + System.IO.Path.Combine(Bin, exe) + "\" " + args)
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = workingDirectory ?? Bin
        };
        if (env != null) foreach (var pair in env) info.EnvironmentVariables[pair.Key] = pair.Value;
        return System.Diagnostics.Process.Start(info);
    }

    /// <summary>Runs to completion (killing it after timeoutSeconds) and returns exit code and output.</summary>
    public static Result Run(string exe, string args, string stdin = null, IDictionary<string, string> env = null, int timeoutSeconds = 60, string workingDirectory = null)
    {
        using (var process = Start(exe, args, env, workingDirectory))
        {
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (stdin != null) process.StandardInput.Write(stdin);
            process.StandardInput.Close();
            if (!process.WaitForExit(timeoutSeconds * 1000))
            {
                try { process.Kill(); } catch { }
                throw new TimeoutException(exe + " " + args + " did not exit within " + timeoutSeconds + " s.");
            }
            process.WaitForExit();
            return new Result { ExitCode = process.ExitCode, Output = output.Result, Error = error.Result };
        }
    }
}

// A run of the uploader's static signals with a game that is closed: status lines are collected,
// and everything the run sets is put back afterwards.
public abstract class UploaderRun : IDisposable
{
    internal readonly TempDir temp = new TempDir();
    readonly Func<bool> probe = GameActivity.Probe;
    internal readonly List<string> status = new List<string>();

    protected UploaderRun()
    {
        FieldAtlasUploader.ResetRun();
        SoloDesktop.Current = null;
        GameActivity.Probe = () => false;
        FieldAtlasUploader.Status = (state, message) => { lock (status) status.Add(state + ": " + message); };
    }

    public void Dispose()
    {
        GameActivity.Probe = probe;
        ThirdPartySync.Diagnostic = delegate { };
        ThirdPartySync.RememberSecret = delegate { };
        ThirdPartySync.AutomaticWorkAllowed = () => GameActivity.Running();
        FieldAtlasUploader.Status = delegate { };
        FieldAtlasUploader.ResetRun();
        SoloDesktop.Current = null;
        temp.Dispose();
    }
}
