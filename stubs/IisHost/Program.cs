// Stand-in for IIS: `mono IisHost.exe <physicalAppDir> <prefix>` serves the ASP.NET application in that folder
// through System.Web's HttpRuntime, taking requests from an HttpListener on the prefix.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

/// <summary>
/// Starts the application's host and serves it.
/// </summary>
public static class Program
{
    /// <summary>
    /// Entry point.
    /// </summary>
    public static void Main(string[] args)
    {
        var appDir = Path.GetFullPath(args[0]);
        var exe = typeof(Program).Assembly.Location;
        File.Copy(exe, Path.Combine(appDir, "bin", Path.GetFileName(exe)), true);
        var host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", appDir);
        Console.WriteLine("Serving " + appDir + " on " + args[1]);
        host.Serve(args[1]);
    }
}

/// <summary>
/// Lives in the application's domain and hands it each request.
/// </summary>
public class Host : MarshalByRefObject
{
    /// <summary>
    /// Keeps the host alive while it serves.
    /// </summary>
    public override object InitializeLifetimeService()
    {
        return null;
    }

    /// <summary>
    /// Serves requests on the prefix until the process ends.
    /// </summary>
    public void Serve(string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        while (true)
        {
            var context = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    HttpRuntime.ProcessRequest(new ListenerWorkerRequest(context));
                }
                catch (Exception)
                {
                    // Any exception that escapes HttpRuntime ends the request as a bare 400 with
                    // no body, where IIS would report a server failure as a 500.
                    context.Response.StatusCode = 400;
                    context.Response.Close();
                }
            });
        }
    }
}

/// <summary>
/// One HttpListener request as System.Web sees it; the response is sent whole at the final flush.
/// </summary>
public class ListenerWorkerRequest : HttpWorkerRequest
{
    private readonly HttpListenerRequest _request;
    private readonly HttpListenerResponse _response;
    private readonly byte[] _body;
    private readonly MemoryStream _output = new MemoryStream();

    /// <summary>
    /// Wraps the request and reads its body.
    /// </summary>
    public ListenerWorkerRequest(HttpListenerContext context)
    {
        _request = context.Request;
        _response = context.Response;
        var body = new MemoryStream();
        _request.InputStream.CopyTo(body);
        _body = body.ToArray();
    }

    public override string GetUriPath() => Uri.UnescapeDataString(_request.Url.AbsolutePath);
    public override string GetQueryString() => _request.Url.Query.TrimStart('?');
    public override string GetRawUrl() => _request.RawUrl;
    public override string GetHttpVerbName() => _request.HttpMethod;
    public override string GetHttpVersion() => "HTTP/" + _request.ProtocolVersion;
    public override string GetRemoteAddress() => _request.RemoteEndPoint.Address.ToString();
    public override int GetRemotePort() => _request.RemoteEndPoint.Port;
    public override string GetLocalAddress() => _request.LocalEndPoint.Address.ToString();
    public override int GetLocalPort() => _request.LocalEndPoint.Port;
    public override string GetFilePath() => GetUriPath();
    public override string GetAppPath() => HttpRuntime.AppDomainAppVirtualPath;
    public override string GetAppPathTranslated() => HttpRuntime.AppDomainAppPath;
    public override string GetFilePathTranslated() => MapPath(GetFilePath());
    public override string MapPath(string virtualPath) => Path.Combine(HttpRuntime.AppDomainAppPath, virtualPath.TrimStart('~', '/'));
    public override string GetKnownRequestHeader(int index) => _request.Headers[GetKnownRequestHeaderName(index)];
    public override string[][] GetUnknownRequestHeaders() => _request.Headers.AllKeys
        .Where(name => GetKnownRequestHeaderIndex(name) < 0).Select(name => new[] { name, _request.Headers[name] }).ToArray();
    public override byte[] GetPreloadedEntityBody() => _body;
    public override bool IsEntireEntityBodyIsPreloaded() => true;
    public override void SendStatus(int statusCode, string statusDescription)
    {
        _response.StatusCode = statusCode;
        _response.StatusDescription = statusDescription;
    }
    public override void SendKnownResponseHeader(int index, string value) => SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
    public override void SendUnknownResponseHeader(string name, string value)
    {
        // Content-Length and Transfer-Encoding set by the application are dropped, and the length
        // sent is the size of the buffered output, set at the final flush, so the response is
        // never chunked as IIS may send it.
        if (name != "Content-Length" && name != "Transfer-Encoding")
        {
            _response.AppendHeader(name, value);
        }
    }
    public override void SendResponseFromMemory(byte[] data, int length) => _output.Write(data, 0, length);
    public override void SendResponseFromFile(string filename, long offset, long length)
    {
        using (var file = File.OpenRead(filename))
        {
            SendResponseFromStream(file, offset, length);
        }
    }
    public override void SendResponseFromFile(IntPtr handle, long offset, long length)
    {
        using (var file = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(handle, false), FileAccess.Read))
        {
            SendResponseFromStream(file, offset, length);
        }
    }
    public override void FlushResponse(bool finalFlush)
    {
        if (finalFlush)
        {
            _response.ContentLength64 = _output.Length;
            _output.WriteTo(_response.OutputStream);
            _response.Close();
        }
    }
    public override void EndOfRequest()
    {
    }

    private void SendResponseFromStream(Stream stream, long offset, long length)
    {
        var data = new byte[length < 0 ? stream.Length - offset : length];
        stream.Position = offset;
        SendResponseFromMemory(data, stream.Read(data, 0, data.Length));
    }
}
