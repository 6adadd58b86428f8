using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

/// <summary>
/// Starts pyftpdlib (FTP and FTPS) and Apache mod_dav on 127.0.0.1 with free ports and temporary
/// folders, and runs the built programs under Mono as a user would.
/// </summary>
public sealed class Servers : IDisposable
{
    static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static readonly string Ftp = Path.Combine(Repo, "001_part/bin/Debug/net48/FTPcommand.exe");
    static readonly string Dav = Path.Combine(Repo, "002_part/bin/Debug/net48/WebDAVcommand.exe");

    public readonly string Dir = Path.Combine(Path.GetTempPath(), "cmdtest-" + Guid.NewGuid().ToString("N"));
    public string FtpRoot => Path.Combine(Dir, "ftp");
    public string DavRoot => Path.Combine(Dir, "dav");
    public readonly string FtpUrl, DavUrl;
    readonly Process ftpServer;
    readonly string conf;

    public Servers()
    {
        foreach (var d in new[] { "ftp", "dav", "lock", "home" })
            Directory.CreateDirectory(Path.Combine(Dir, d));
        // Apache's children run as www-data.
        Tool("chmod", "777", DavRoot, Path.Combine(Dir, "lock"));
        string cert = Path.Combine(Dir, "cert.pem");
        Tool("openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-keyout", cert, "-out", cert,
            "-subj", "/CN=127.0.0.1", "-addext", "subjectAltName=IP:127.0.0.1");
        Tool("cert-sync", "--user", cert);

        int ftpPort = FreePort(), davPort = FreePort();
        FtpUrl = $"ftp://127.0.0.1:{ftpPort}/";
        DavUrl = $"http://127.0.0.1:{davPort}/";
        ftpServer = Process.Start(Start("/usr/bin/python3", Path.Combine(Repo, "tests/ftpserver.py"), FtpRoot, ftpPort.ToString(), cert, "user", "pass"));
        // Its log is read and dropped, so that a full pipe never stops the server.
        ftpServer.BeginOutputReadLine();
        ftpServer.BeginErrorReadLine();

        Tool("htpasswd", "-bc", Path.Combine(Dir, "htpasswd"), "user", "pass");
        conf = Path.Combine(Dir, "httpd.conf");
        string modules = string.Concat(new[] { "mpm_event", "authz_core", "authz_user", "authn_core", "authn_file", "auth_basic", "dav", "dav_fs" }
            .Select(m => $"LoadModule {m}_module /usr/lib/apache2/modules/mod_{m}.so\n"));
        File.WriteAllText(conf, modules + $@"ServerRoot {Dir}
ServerName 127.0.0.1
Listen 127.0.0.1:{davPort}
PidFile {Dir}/httpd.pid
ErrorLog {Dir}/error.log
User www-data
Group www-data
DavLockDB {Dir}/lock/db
DocumentRoot {DavRoot}
<Directory {DavRoot}>
Dav On
AuthType Basic
AuthName dav
AuthUserFile {Dir}/htpasswd
Require valid-user
</Directory>
");
        Tool("apache2", "-f", conf, "-k", "start");
        WaitPort(ftpPort);
        WaitPort(davPort);
    }

    public void Dispose()
    {
        ftpServer.Kill();
        Tool("apache2", "-f", conf, "-k", "stop");
        Thread.Sleep(500);
        Directory.Delete(Dir, true);
    }

    ProcessStartInfo Start(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Dir };
        foreach (var a in args)
            psi.ArgumentList.Add(a);
        // Mono reads the trusted test certificate from this HOME; pyftpdlib lists times in UTC.
        psi.Environment["HOME"] = Path.Combine(Dir, "home");
        psi.Environment["TZ"] = "UTC";
        return psi;
    }

    /// <summary>Runs a program to its end and returns its exit code and what it printed.</summary>
    (int Code, string Output) Run(string file, params string[] args)
    {
        using var p = Process.Start(Start(file, args));
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output + err.Result);
    }

    void Tool(string file, params string[] args)
    {
        var (code, output) = Run(file, args);
        if (code != 0)
            throw new Exception($"{file} failed: {output}");
    }

    /// <summary>Runs the FTP command, or else the WebDAV command, under Mono.</summary>
    public (int Code, string Output) Command(bool ftp, params string[] args) => Run("mono", args.Prepend(ftp ? Ftp : Dav).ToArray());
    public string Url(bool ftp) => ftp ? FtpUrl : DavUrl;
    public string Root(bool ftp) => ftp ? FtpRoot : DavRoot;

    public string Local(string name) => Path.Combine(Dir, name);

    /// <summary>The W: field of a list file line, decoded from its high.low words.</summary>
    public static DateTime ListTime(string line)
    {
        var m = Regex.Match(line, @"W:(\d+)\.(\d+)");
        return DateTime.FromFileTimeUtc((long.Parse(m.Groups[1].Value) << 32) + long.Parse(m.Groups[2].Value));
    }

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    static void WaitPort(int port)
    {
        for (int i = 0; ; i++)
        {
            try
            {
                using var c = new TcpClient("127.0.0.1", port);
                return;
            }
            catch (SocketException) when (i < 100)
            {
                Thread.Sleep(100);
            }
        }
    }
}
