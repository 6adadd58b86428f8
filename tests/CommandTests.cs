/*
 * Runs the FTP and WebDAV command programs end to end through one shared Servers fixture. Each
 * test puts files straight into the server's root folder or a local path, runs a program, then
 * checks the disk or the list file it wrote. Most tests run once per protocol, and the bool picks
 * the program, URL and root folder. Local file names carry the bool, because both protocols share
 * one local folder.
 */
using Xunit;

/// <summary>Runs both programs under Mono against the real servers: FTP when ftp is true, else WebDAV.</summary>
public class CommandTests : IClassFixture<Servers>
{
    readonly Servers s;
    public CommandTests(Servers servers) => s = servers;

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void UploadAndDownloadKeepBytes(bool ftp)
    {
        var bytes = new byte[3000];
        // The fixed seed gives the same bytes on every run, so a failure reproduces exactly.
        new Random(1).NextBytes(bytes);
        // A BOM and bytes that are not valid UTF-8.
        new byte[] { 0xEF, 0xBB, 0xBF, 0xFF, 0xFE, 0xC3 }.CopyTo(bytes, 0);
        File.WriteAllBytes(s.Local("up" + ftp), bytes);
        s.Command(ftp, "upload", s.Url(ftp) + "bin.dat", "user", "pass", s.Local("up" + ftp));
        // Reading the server's root folder directly checks the upload on its own, before the
        // download is tested.
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(s.Root(ftp), "bin.dat")));
        s.Command(ftp, "download", s.Url(ftp) + "bin.dat", "user", "pass", s.Local("down" + ftp));
        Assert.Equal(bytes, File.ReadAllBytes(s.Local("down" + ftp)));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DeleteAndDeleteDir(bool ftp)
    {
        File.WriteAllText(Path.Combine(s.Root(ftp), "gone.txt"), "x");
        Directory.CreateDirectory(Path.Combine(s.Root(ftp), "gonedir"));
        s.Command(ftp, "delete", s.Url(ftp) + "gone.txt", "user", "pass");
        // The trailing slash marks the URL as a folder.
        s.Command(ftp, "deletedir", s.Url(ftp) + "gonedir/", "user", "pass");
        Assert.False(File.Exists(Path.Combine(s.Root(ftp), "gone.txt")));
        Assert.False(Directory.Exists(Path.Combine(s.Root(ftp), "gonedir")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void MakeDirAndRename(bool ftp)
    {
        File.WriteAllText(Path.Combine(s.Root(ftp), "old.txt"), "x");
        s.Command(ftp, "makedir", s.Url(ftp) + "made/", "user", "pass");
        // FTP takes the new name, WebDAV's MOVE the full destination URL.
        s.Command(ftp, "rename", s.Url(ftp) + "old.txt", "user", "pass", (ftp ? "" : s.DavUrl) + "new.txt");
        Assert.True(Directory.Exists(Path.Combine(s.Root(ftp), "made")));
        Assert.Equal("x", File.ReadAllText(Path.Combine(s.Root(ftp), "new.txt")));
    }

    /// <summary>
    /// Lists a folder whose name has a space, holding a subfolder, a file whose size is 5 and a
    /// file whose size is 3 and whose time is set to the given one; returns that file's line.
    /// </summary>
    string ListFolder(bool ftp, string five, string three, DateTime time, params string[] options)
    {
        string dir = Path.Combine(s.Root(ftp), "my dir");
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllText(Path.Combine(dir, five), "12345");
        File.WriteAllText(Path.Combine(dir, three), "abc");
        File.SetLastWriteTimeUtc(Path.Combine(dir, three), time);
        // The options come before "list" so that the test covers options placed ahead of the
        // command name.
        s.Command(ftp, options.Concat(new[] { "list", s.Url(ftp) + "my dir/", "user", "pass", s.Local("list" + ftp) }).ToArray());
        var lines = File.ReadAllLines(s.Local("list" + ftp));
        Assert.Equal(";ListFile", lines[0]);
        Assert.Equal(3, lines.Length - 1);
        Assert.Contains(lines, l => l.StartsWith("\"sub\",A:H10,"));
        // The S field ends with the size, so the 5-byte file must end in ",S:0.5".
        Assert.Contains(lines, l => l.StartsWith("\"" + five + "\",A:H0,") && l.EndsWith(",S:0.5"));
        return lines.Single(l => l.StartsWith("\"" + three + "\",A:H0,") && l.EndsWith(",S:0.3"));
    }

    [Fact]
    public void FtpListWithOptionsFirst()
    {
        // A time minutes back is listed as "MMM d HH:mm".
        var time = DateTime.UtcNow.AddMinutes(-7);
        // Seconds are dropped because the "MMM d HH:mm" listing carries only minutes; otherwise
        // the equality check below would fail.
        time = new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, 0, DateTimeKind.Utc);
        string line = ListFolder(true, "my file.txt", "a.txt", time, "-ssl", "-active");
        Assert.Equal(time, Servers.ListTime(line));
    }

    [Fact]
    public void DavListSkipsTheFolderAndKeepsNames()
    {
        var time = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        // Both names need escaping in URLs or XML, so an exact match shows they survive the round
        // trip unchanged.
        Assert.Equal(time, Servers.ListTime(ListFolder(false, "日本.txt", "a&b.txt", time)));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ListWithWrongPasswordWritesError(bool ftp)
    {
        s.Command(ftp, "list", s.Url(ftp), "user", "wrong", s.Local("bad" + ftp));
        // A failed login still writes the header, followed by a single "error" line.
        Assert.Equal(new[] { ";ListFile", "error" }, File.ReadAllLines(s.Local("bad" + ftp)));
    }

    [Theory]
    [InlineData(true, "FTP command")]
    [InlineData(false, "WebDAV command")]
    public void TooFewArgumentsPrintsUsage(bool ftp, string usage)
    {
        // Only the command name is given, with no URL, user or password, so the program should
        // exit non-zero and print its usage text.
        var (code, output) = s.Command(ftp, "list");
        Assert.NotEqual(0, code);
        Assert.StartsWith(usage, output);
    }
}
