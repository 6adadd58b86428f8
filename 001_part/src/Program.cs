/*
 * A command-line FTP client: the first non-option argument picks an operation, the next three give
 * the server URI, user and password, and the fifth is a local file path or a new name. Each
 * operation calls InitFTPrequest to build the shared static request, sets its method, then calls
 * FTPresponse to fill the shared response, and closes it. A WebException from any step goes to
 * FTPerrorresponse, which prints the message and the server's status text. Options starting with
 * '-' may appear anywhere among the arguments, because GetArg skips them.
 */
using System;
using System.IO;
using System.Net;

class Program
{
	/// <summary>
	/// Shared by every helper: InitFTPrequest must run before Method is set, and FTPresponse must
	/// run before response is read.
	/// </summary>
	static FtpWebRequest request;
	static FtpWebResponse response;

	static int Main(string[] args)
	{
		// args.Length counts options too, so one option plus one operation already passes this
		// check.
		if (args.Length < 2)
		{
			Console.Write("FTP command (c)VALNETRA 2016");
			return -1;
		}

		switch(GetArg(ref args, 0))
		{
			case "list":		FTPlist(ref args);							break;
			case "upload":		FTPupload(ref args);						break;
			case "download":	FTPdownload(ref args);						break;
			case "delete":		FTPoperatePath(ref args, "DELE", "delete file");			break;
			case "deletedir":	FTPoperatePath(ref args, "RMD",  "delete dir");				break;
			case "makedir":		FTPoperatePath(ref args, "MKD",  "make dir");				break;
			case "rename":		FTPrename(ref args);						break;
			default: Console.Write("Unknown : " + args[0]);						break;
		}

		// The exit code is 0 once an operation was chosen, even if it failed; failures are only
		// printed.
		return 0;
	}

	/// <summary>
	/// Returns the index-th argument that is not an option; options take no index slot, and a
	/// missing argument yields an empty string.
	/// </summary>
	static string GetArg(ref string[] args, int index)
	{
		foreach(string arg in args)
		{
			if(arg != "" && arg[0] == '-')
			{
				continue;
			}

			// An empty argument is never returned but still uses up an index slot, so asking for
			// it gives string.Empty once index drops below zero.
			if(arg != "" && index == 0)
			{
				return arg;
			}

			index--;
		}

		return string.Empty;
	}

	static void FTPlist(ref string[] args)
	{
		StreamWriter sw;
		
		try
		{
			// The list file is created before connecting, so a failed listing can still be
			// recorded in it as "error".
			sw = new StreamWriter(GetArg(ref args, 4));
			sw.WriteLine(";ListFile");
		}
		catch
		{
			Console.WriteLine("listfile create error.");
			return;
		}

		try
		{
			InitFTPrequest(ref args);
			request.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
			FTPresponse("list");
			
			Console.Write("read,");
			StreamReader list = new StreamReader(response.GetResponseStream());
			string str = list.ReadToEnd();
			Console.WriteLine(str);
			list.Close();
			
			Console.WriteLine("parse,");
			ParseList.FileStruct[] fs = ParseList.GetList(str);
			foreach(ParseList.FileStruct f in fs)
			{
				// Each line holds the quoted name, the attributes in hex (a directory gives
				// "A:H10"), the timestamp as a Windows file time and the size, both split by
				// ToListFileSize.
				sw.WriteLine("\"" + f.Name + "\",A:H" + f.Attributes.ToString("x") + ",W:" + ToListFileSize(f.CreateTime.ToFileTime()) + ",S:" + ToListFileSize(f.Size));
			}

			response.Close();
		}
		catch(WebException e)
		{
			sw.WriteLine("error");
			FTPerrorresponse(e);
		}
		catch(Exception e)
		{
			// A listing that cannot be parsed is marked the same way.
			sw.WriteLine("error");
			Console.WriteLine(e.Message);
		}
		// Reached on every path after the list file was created, because the two catches cover all
		// exceptions.
		sw.Close();
	}

	static void FTPupload(ref string[] args)
	{
		try
		{
			InitFTPrequest(ref args);
			request.Method = WebRequestMethods.Ftp.UploadFile;
			// The whole local file is read into memory, and ContentLength is set before
			// GetRequestStream opens the data connection.
			byte[] b = File.ReadAllBytes(GetArg(ref args, 4));
			request.ContentLength = b.Length;
			Stream sw = request.GetRequestStream();
			sw.Write(b, 0, b.Length);
			sw.Close();
			FTPresponse("upload");
			response.Close();
		}
		catch(WebException e)
		{
			FTPerrorresponse(e);
		}
	}

	static void FTPdownload(ref string[] args)
	{
		try
		{
			InitFTPrequest(ref args);
			request.Method = WebRequestMethods.Ftp.DownloadFile;
			FTPresponse("download");
			Stream ftpstream = response.GetResponseStream();
			// The local file is created only after the server has answered, so a refused download
			// leaves no empty file behind.
			FileStream fs = new FileStream(GetArg(ref args, 4), FileMode.Create, FileAccess.Write);
			byte[] buffer = new byte[65536];
			// Copies in 64 KiB chunks until Read returns 0, which marks the end of the data.
			while (true)
			{
				int n = ftpstream.Read(buffer, 0, buffer.Length);
				if (n == 0)
				{
					break;
				}
				fs.Write(buffer, 0, n);
			}
			fs.Close();
			ftpstream.Close();
			response.Close();
		}
		catch(WebException e)
		{
			FTPerrorresponse(e);
		}
	}

	static void FTPrename(ref string[] args)
	{
		try
		{
			InitFTPrequest(ref args);
			request.Method = WebRequestMethods.Ftp.Rename;
			request.RenameTo = GetArg(ref args, 4);
			FTPresponse("rename");
			response.Close();
		}
		catch(WebException e)
		{
			FTPerrorresponse(e);
		}
	}

	/// <summary>
	/// method is a raw FTP command such as "DELE"; name only labels the status line.
	/// </summary>
	static void FTPoperatePath(ref string[] args, string method, string name)
	{
		try
		{
			InitFTPrequest(ref args);
			request.Method = method;
			FTPresponse(name);
			response.Close();
		}
		catch(WebException e)
		{
			FTPerrorresponse(e);
		}
	}
	
	static void InitFTPrequest(ref string[] args)
	{
		Console.Write("connect,");
		// The cast needs an ftp URI, for which WebRequest.Create returns an FtpWebRequest.
		request = (FtpWebRequest) WebRequest.Create(GetArg(ref args, 1));
		request.Credentials = new NetworkCredential(GetArg(ref args, 2), GetArg(ref args, 3));
		// Defaults are set first so that the options loop below can override them; unknown options
		// are ignored.
		request.KeepAlive = false;
		request.UsePassive = true;
		
		foreach(string arg in args)
		{
			if(arg != "" &&  arg[0] == '-')
			{
				switch(arg)
				{
					case "-active":		request.UsePassive = false;			break;
					case "-ssl":		request.EnableSsl = true;			break;
					// A null Proxy makes the request bypass any default proxy.
					case "-noproxy":	request.Proxy = null;				break;
					case "-text":		request.UseBinary = false;			break;
				}
			}
		}
	}
	
	static void FTPresponse(string text)
	{
		Console.Write("request,");
		response = (FtpWebResponse) request.GetResponse();
		Console.WriteLine(text + ": {0} : {1}", response.StatusCode, response.StatusDescription);
	}
	
	static void FTPerrorresponse(WebException e)
	{
		// e.Response is null when no FTP reply arrived, so only the message is printed then.
		response = (FtpWebResponse) e.Response;
		Console.WriteLine(e.Message + "\n\n" + (response != null ? response.StatusDescription : ""));
	}
	
	static string ToListFileSize(long num)
	{
		// Splits the 64-bit value into its high and low 32-bit halves in decimal; for example
		// 0x100000005 gives "1.5".
		return (num >> 32) + "." + (num & 0xFFFFFFFF);
	}
}
