/*
 * A command-line WebDAV client: the first non-option argument picks an operation, and the next
 * ones give the target URL, user name, password and a local path or destination. Every operation
 * builds its request through InitWebDAVrequest into the shared static request field, sets the
 * method and headers, then sends it through WebDAVresponse, which fills the shared response field.
 * A WebException goes to WebDAVerrorresponse. The list operation parses the PROPFIND reply into a
 * listing file, one line per entry.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;

class Program
{
    /// <summary>
    /// Replaced by each InitWebDAVrequest call, then configured by the calling operation before
    /// WebDAVresponse sends it.
    /// </summary>
    private static HttpWebRequest request;
    /// <summary>
    /// Set by WebDAVresponse on success, or by WebDAVerrorresponse from the exception, where it can
    /// be null.
    /// </summary>
    private static HttpWebResponse response;

    static int Main(string[] args)
    {
        // The count includes options, and only this check returns -1; a failed operation still
        // returns 0.
        if (args.Length < 2)
        {
            Console.Write("WebDAV command (c)VALNETRA 2016");
            return -1;
        }
        switch (GetArg(ref args, 0))
        {
            case "list":        WebDAVlist(ref args); break;
            case "upload":      WebDAVupload(ref args); break;
            case "download":    WebDAVdownload(ref args); break;
            case "delete":      WebDAVoperatePath(ref args, "DELETE", "delete file"); break;
            case "deletedir":   WebDAVoperatePath(ref args, "DELETE", "delete dir"); break;
            case "makedir":     WebDAVoperatePath(ref args, "MKCOL", "make dir"); break;
            case "rename":      WebDAVrename(ref args); break;
            default:            Console.Write("Unknown : " + args[0]); break;
        }
        return 0;
    }

    /// <summary>
    /// Returns the index-th argument that does not start with '-', so options can appear anywhere.
    /// An empty string still uses up a position but is never returned, so "" can stand for an
    /// omitted user name: in {"upload","url","","","file"}, index 4 gives "file". An index past the
    /// end gives String.Empty.
    /// </summary>
    private static string GetArg(ref string[] args, int index)
    {
        foreach (var arg in args)
        {
            if (arg != "" && arg[0] == '-')
                continue;
            if (arg != "" && index == 0)
                return arg;
            index--;
        }
        return String.Empty;
    }

    /* ファイル一覧取得 */

    private static void WebDAVlist(ref string[] args)
    {
        StreamWriter listfile;
        try
        {
            // The listing file is opened before any request, so a bad path stops the command
            // without touching the network.
            listfile = new StreamWriter(GetArg(ref args, 4));
            listfile.WriteLine(";ListFile");
        }
        catch
        {
            Console.WriteLine("listfile create error.");
            return;
        }
        try
        {
            InitWebDAVrequest(ref args);
            request.Method = "PROPFIND";
            // Depth 1 limits the reply to the collection itself and its direct children.
            request.Headers.Add("Depth", "1");
            // ファイル一覧 XML 取得
            Console.Write(request.Headers);
            WebDAVresponse("list");
            Console.Write("read,");
            Stream st_response = response.GetResponseStream();
            Console.WriteLine("parse,");
            string target_url = GetArg(ref args, 1);
            Uri uri = new Uri(target_url);
            string target_path = Uri.UnescapeDataString(uri.AbsolutePath); // /dav/test
            // XML パース
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.Load(st_response);
            XmlNamespaceManager xmlns = new XmlNamespaceManager(xmldoc.NameTable);
            xmlns.AddNamespace("d", "DAV:");
            xmlns.AddNamespace("lp1", "DAV:");
            foreach (XmlNode xmlnode in xmldoc.DocumentElement.ChildNodes)
            {
                // href 取得
                XmlNode href_node = xmlnode.SelectSingleNode("d:href", xmlns);
                string href = Uri.UnescapeDataString(href_node.InnerText);
                if (href.StartsWith(Uri.UnescapeDataString(target_url)))
                    href = href.Substring(Uri.UnescapeDataString(target_url).Length);
                if (href.StartsWith(target_path))
                    href = href.Substring(target_path.Length);
                if (href.Length == 0)
                    continue;
                // 属性読込み
                int fmode = 0;
                string fname = "";
                long fsize = 0;
                long ftime = 0;
                // サイズ取得
                XmlNode size_node = xmlnode.SelectSingleNode("d:propstat/d:prop/lp1:getcontentlength", xmlns);
                // A non-numeric length throws here, which the general catch turns into the "error"
                // line.
                if (size_node != null)
                    fsize = long.Parse(size_node.InnerXml);
                // 時刻取得
                XmlNode time_node = xmlnode.SelectSingleNode("d:propstat/d:prop/lp1:getlastmodified", xmlns);
                if (time_node != null)
                {   // 2001-01-01T00:00:00Z
                    DateTime time = DateTime.Parse(time_node.InnerXml);
                    // ToFileTime counts 100-nanosecond intervals since 1601 UTC, which is the unit
                    // written to the W: field.
                    ftime = time.ToFileTime();
                }
                // モード/名称取得
                int sp = href.LastIndexOf('/');
                if (href.EndsWith("/"))
                {   // ディレクトリの場合
                    if (sp == 0)
                        continue;   // ファイル名 "/" エントリは読み捨てる
                    fmode = 0x10;
                    // The search starts before the trailing slash. For "a/sub/", sp goes from 5 to
                    // 1 and then 2, and the name is Substring(2, 3), which is "sub".
                    sp = href.LastIndexOf("/", sp - 1);
                    if (sp < 0)
                        sp = 0;
                    else
                        sp++;
                    fname = href.Substring(sp, href.Length - sp - 1);
                }
                else
                {   // 一般ファイルの場合
                    if (sp < 0)
                        sp = 0;
                    else
                        sp++;
                    // For "a/b.txt", sp becomes 2 and the name is "b.txt"; a name with no slash is
                    // kept whole.
                    fname = href.Substring(sp);
                }
                // リストファイル書き出し
                listfile.WriteLine("\"" + fname + "\",A:H" + fmode.ToString("x") + ",W:" + ToListFileSize(ftime) + ",S:" + ToListFileSize(fsize));
            }
            st_response.Close();
            response.Close();
        }
        catch (WebException e)
        {
            // The "error" line lets the program reading the listing tell a failed request from an
            // empty folder.
            listfile.WriteLine("error");
            WebDAVerrorresponse(e);
        }
        catch (Exception e)
        {
            // A reply that cannot be read as a listing is marked the same way.
            listfile.WriteLine("error");
            Console.WriteLine(e.Message);
        }
        // Both catches cover every exception, so this is reached whenever the listing file was
        // created.
        listfile.Close();
    }

    /* WebDAVファイルアップロード */

    private static void WebDAVupload(ref string[] args)
    {
        try
        {
            InitWebDAVrequest(ref args);

            request.Method = "PUT";
            // The whole file is read into memory so that ContentLength can be set before the
            // request stream is opened.
            byte[] file_data = File.ReadAllBytes(GetArg(ref args, 4));
            request.ContentLength = file_data.Length;
            Stream wstream = request.GetRequestStream();
            wstream.Write(file_data, 0, file_data.Length);
            wstream.Close();
            WebDAVresponse("upload");
            response.Close();
        }
        catch (WebException e)
        {
            WebDAVerrorresponse(e);
        }
    }

    /* WebDAVファイルダウンロード */

    private static void WebDAVdownload(ref string[] args)
    {
        try
        {
            InitWebDAVrequest(ref args);

            request.Method = "GET";
            WebDAVresponse("download");
            Stream wstream = response.GetResponseStream();
            // The response is copied in 64 KB chunks until Read returns 0 at end of stream.
            FileStream file = new FileStream(GetArg(ref args, 4), FileMode.Create, FileAccess.Write);
            byte[] buff = new byte[65536];
            while (true)
            {
                int count = wstream.Read(buff, 0, buff.Length);
                if (count == 0)
                    break;
                file.Write(buff, 0, count);
            }
            file.Close();
            wstream.Close();
            response.Close();
        }
        catch (WebException e)
        {
            WebDAVerrorresponse(e);
        }
    }

    /* WebDAVリネーム */

    private static void WebDAVrename(ref string[] args)
    {
        try
        {
            InitWebDAVrequest(ref args);

            request.Method = "MOVE";
            // Argument 4 is passed unchanged as the Destination header of the MOVE.
            request.Headers.Add("Destination", GetArg(ref args, 4));
            WebDAVresponse("rename");
            response.Close();
        }
        catch (WebException e)
        {
            WebDAVerrorresponse(e);
        }
    }

    /* WebDAV作成/削除 */

    private static void WebDAVoperatePath(ref string[] args, String method, String name)
    {
        // Both delete commands send DELETE and differ only in the label printed; MKCOL creates a
        // collection.
        try
        {
            InitWebDAVrequest(ref args);

            request.Method = method;
            WebDAVresponse(name);
            response.Close();
        }
        catch (WebException e)
        {
            WebDAVerrorresponse(e);
        }
    }

    private static void InitWebDAVrequest(ref string[] args)
    {
        Console.Write("connect,");
        request = (HttpWebRequest)HttpWebRequest.Create(GetArg(ref args, 1));
        // Credentials are attached only when a user name is given; the password may be empty.
        if (GetArg(ref args, 2) != "")
        {
            request.Credentials = new NetworkCredential(GetArg(ref args, 2), GetArg(ref args, 3));
        }
        // Each run sends one request, so the connection is not kept open.
        request.KeepAlive = false;
        foreach (var arg in args)
        {
            if (arg != "" && arg[0] == '-')
            {
                switch (arg)
                {
                    // Any other option is ignored.
                    case "-noproxy": request.Proxy = null; break;
                }
            }
        }
    }

    private static void WebDAVresponse(string text)
    {
        Console.Write("request,");
        // GetResponse throws WebException for error status codes, so only successful replies reach
        // the status line below.
        response = (HttpWebResponse)request.GetResponse();
        Console.WriteLine(text + ": {0} : {1}",
            response.StatusCode, response.StatusDescription);
    }

    private static void WebDAVerrorresponse(WebException e)
    {
        response = (HttpWebResponse)e.Response;
        // No response exists when the request failed before any reply arrived, for example on a
        // connection failure.
        if (response == null)
        {
            Console.WriteLine(e.Message);
            return;
        }
        Console.WriteLine(e.Message +
            "\n\n" + response.StatusDescription +
            "\n" + response.Headers);
    }

    private static string ToListFileSize(long num)
    {
        // Writes the high and low 32 bits as decimals joined by a dot: 5000000000 becomes
        // "1.705032704".
        return (num >> 32) + "." + (num & 0xffffffff);
    }
}
