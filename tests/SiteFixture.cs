using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using Xunit;

[CollectionDefinition("Site")]
public class SiteCollection : ICollectionFixture<SiteFixture> { }

public class SiteResponse
{
    public int Status;
    public WebHeaderCollection Headers;
    public string Body;
    public string Location => Headers["Location"];
}

// Starts the site once for the "Site" collection as the README does (scripts/start-site reads SITE_PORT
// and SIGNIN_PORT, default 8085 and 8086), stops it at the end, and sends requests like a browser
// that does not follow redirects by itself.
public class SiteFixture : IDisposable
{
    public SiteFixture()
    {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!File.Exists(dir.FullName + "/scripts/start-site"))
            dir = dir.Parent ?? throw new InvalidOperationException("No scripts/start-site above the tests.");
        Root = dir.FullName;
        BaseUrl = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("SITE_PORT") ?? "8085") + "/";
        if (Run("start-site", out var output) != 0)
            throw new InvalidOperationException("scripts/start-site failed:\n" + output);
    }

    public string Root { get; }

    // e.g. http://127.0.0.1:8085/
    public string BaseUrl { get; }

    public SiteResponse Get(string url, CookieContainer jar = null, IDictionary<string, string> headers = null) => Send(url, null, jar, headers);

    public SiteResponse Post(string url, IDictionary<string, string> form, CookieContainer jar = null) =>
        Send(url, string.Join("&", form.Select(p => HttpUtility.UrlEncode(p.Key) + "=" + HttpUtility.UrlEncode(p.Value))), jar);

    // GET (body null) or POST to a URL absolute or relative to BaseUrl.
    private SiteResponse Send(string url, string body, CookieContainer jar, IDictionary<string, string> headers = null)
    {
        var request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(BaseUrl), url));
        request.AllowAutoRedirect = false;
        request.CookieContainer = jar ?? new CookieContainer();
        foreach (var header in headers ?? new Dictionary<string, string>())
            request.Headers[header.Key] = header.Value;
        if (body != null)
        {
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            using (var writer = new StreamWriter(request.GetRequestStream()))
                writer.Write(body);
        }
        HttpWebResponse response;
        try
        {
            response = (HttpWebResponse)request.GetResponse();
        }
        catch (WebException ex) when (ex.Response != null)
        {
            response = (HttpWebResponse)ex.Response;
        }
        using (response)
        using (var reader = new StreamReader(response.GetResponseStream()))
            return new SiteResponse { Status = (int)response.StatusCode, Headers = response.Headers, Body = reader.ReadToEnd() };
    }

    public void Dispose() => Run("stop-site", out _);

    private int Run(string script, out string output)
    {
        var info = new ProcessStartInfo("bash", $"-c 'bash \"$0\" 2>&1' \"{Root}/scripts/{script}\"") { UseShellExecute = false, RedirectStandardOutput = true };
        using (var process = Process.Start(info))
        {
            output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
