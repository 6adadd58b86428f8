/*
 * Checks that ParseList.GetList turns listing text into entries, for Windows-style and Unix-style
 * listings, and yields none for text of neither style.
 */
using Xunit;

public class ParseListTests
{
    [Fact]
    public void WindowsStyleKeepsWholeNameAndSize()
    {
        var list = ParseList.GetList("12-13-26  10:01AM       <DIR>          sub dir\r\n12-13-26  10:01AM                 1234 my file.txt\r\n");
        Assert.Equal(2, list.Length);
        // The <DIR> line is expected to give attribute 0x10 and size 0, and both names keep their
        // inner spaces.
        Assert.Equal(("sub dir", 0x10, 0L), (list[0].Name, list[0].Attributes, list[0].Size));
        Assert.Equal(("my file.txt", 0, 1234L), (list[1].Name, list[1].Attributes, list[1].Size));
        Assert.Equal(new DateTime(2026, 12, 13, 10, 1, 0), list[1].CreateTime);
    }

    [Fact]
    public void UnixStyleSkipsTotalLineAndReadsDates()
    {
        var list = ParseList.GetList("total 8\n-rw-r--r--   1 owner group 6 Jan  3 09:05 a b\n-rw-r--r--   1 owner group 6 Nov 25  2002 old\n");
        // A Unix date with a time but no year is expected to take the current year, and one with a
        // year to fall at midnight.
        Assert.Equal(new DateTime(DateTime.Now.Year, 1, 3, 9, 5, 0), list[0].CreateTime);
        Assert.Equal("a b", list[0].Name);
        Assert.Equal(new DateTime(2002, 11, 25), list[1].CreateTime);
    }

    [Fact]
    public void UnknownStyleGivesEmptyList()
    {
        Assert.Empty(ParseList.GetList("no listing here\nat all\n"));
    }
}
