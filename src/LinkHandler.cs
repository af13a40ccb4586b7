/*
 * Takes links from a caller, writes them to an ASCII text file in a per-user folder, and starts
 * the download program with that file's path. The caller can pass one link, a flat list from a web
 * page or media grabber, or a script array object. Every public handle method ends in
 * handleLinkHelper or handleLinksHelper. These pick a random file name with preOutput, delete any
 * file already there, and write a type number line. They then write one block of Key=value lines
 * per link, close the file and call startDownload. The program folder comes from a machine-wide
 * registry value or else from the folder holding this assembly, and failures are shown in a
 * message box and returned as false.
 */
using System;
using System.CodeDom;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Text;
using Microsoft.Win32;

namespace Velrinia.Application.DownloadAcceleratorManager
{
	[ComVisible(true)]
	[Guid("64B6EEAF-13A8-30F7-9AB9-E4AF54AC40BE")]
	public sealed class LinkHandler
	{
		/// <summary>
		/// "Low" is appended with no separator, so a path ending in "\AppData\Local" becomes
		/// "\AppData\LocalLow".
		/// </summary>
		public static readonly String OUTPUT_DIR_PATH = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "Low";

		/// <summary>
		/// The numeric value of each member is what writeLinkType puts on the first line of the
		/// links file.
		/// </summary>
		public enum LinkType : byte
		{
			Single = 0, // url info referer cookie
			MultipleFromWebPage = 1, //(frames referer cookie) url1 info1 url2 info2 .....
			MultipleFromMediaGrabber = 2, //url1 info1 referer1 size1 cookie1 ext1 url2 info2 referer2 size2 cookie2 ext2 .....
			// url = url
			// size = size of the file
			// ext = file extension
			// info = url description
			// referer = referer
			// cookie = cookie
			Unknown = 3
		}

		public LinkHandler()
		{}
		
		/// <summary>
		/// Returns the registry value as stored; the assembly-derived path ends with a backslash.
		/// Any exception gives null.
		/// </summary>
		public static String getProgramFolderPath()
		{
			String programFolderPath;

			try
			{
				programFolderPath = null;

				//First check if we have installed the program then try to find the program folder from
				//the registry info.
				RegistryKey regKey = Registry.LocalMachine.OpenSubKey("Software\\Velrinia\\Download Accelerator Manager");
				if (regKey != null)
				{
					programFolderPath = regKey.GetValue(/*Name+Value*/"programFolder", null) as String;
					regKey.Close();
				}

				//If we didn't found the program folder in the registry.
				if ((programFolderPath == null) || (programFolderPath.Equals("")))
				{
					//if the program is portable then the handler is in the program folder
					programFolderPath = Assembly.GetAssembly(typeof(LinkHandler)).CodeBase;
					int i = programFolderPath.LastIndexOf('/');
					if (i == -1)
						i = programFolderPath.LastIndexOf('\\');
					programFolderPath = programFolderPath.Substring(0, i+1);
					// Dropping through the first ':' (the one after "file") leaves
					// "///C:/Prog/dam/", and trimming slashes gives "C:/Prog/dam/", which becomes
					// "C:\Prog\dam\" on the next line.
					programFolderPath = programFolderPath.Substring(programFolderPath.IndexOf(':')+1).TrimStart(new char[]{'/'});
					programFolderPath = programFolderPath.Replace('/', '\\');
				}

				return programFolderPath;
			}
			catch
			{
				return null;
			}
		}

		public static String getProgramExecutablePath()
		{
			// A null folder concatenates as empty, giving just "\daman.exe".
			return getProgramFolderPath()+"\\daman.exe";
		}

		/// <summary>
		/// Does not wait for the process; any start failure is shown with its stack trace and
		/// returned as false.
		/// </summary>
		public static Boolean startProcess(String processPath, String args)
		{
			try
			{
				Process.Start(processPath, args);
				return true;
			}
			catch (Exception ex)
			{
				MessageBox.Show(null, ex.Message + "\n\n" + ex.StackTrace, "DAM", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
		}

		public static Boolean startDownload(String linksFile)
		{
			// The path is quoted after the /d switch so spaces in it stay one argument.
			return startProcess(getProgramExecutablePath(), /*Command Line switches*/"/d \"" + linksFile + "\"");
		}

		public Boolean runMediaGrabber()
		{
			return startProcess(getProgramFolderPath()+"\\mgrabber.exe", /*Command Line switches*/null);
		}

		public static String preOutput()
		{
			Directory.CreateDirectory(OUTPUT_DIR_PATH);
			// Seeding from a new GUID's hash gives separate calls different seeds even within the
			// same clock tick; the name is like "dam123456.in".
			Random rand = new Random(Guid.NewGuid().GetHashCode());
			int fileNum = rand.Next(0, int.MaxValue);

			return (OUTPUT_DIR_PATH + "\\dam" + fileNum.ToString() + ".in");
		}

		/// <summary>
		/// ASCIIEncoding replaces every non-ASCII character with '?'.
		/// </summary>
		public static Byte[] toByteArray(String str)
		{
			ASCIIEncoding asciiEncoding = new ASCIIEncoding();
			return asciiEncoding.GetBytes(str);
		}

		private static void writeLinkType(FileStream output, LinkType type)
		{
			// The byte cast writes the number, so MultipleFromMediaGrabber gives "2\r\n".
			String typeLine = (byte)type + "\r\n";
			Byte[] typeToArr = toByteArray(typeLine);
			output.Write(typeToArr, 0, typeToArr.Length);
		}

		private static void writeLink(FileStream output, String url, String info, String referer, String cookie)
		{
			writeLink(output, url, info, referer, cookie, null, null);
		}

		/// <summary>
		/// Fields go out in the fixed order Url, Info, Referer, Cookie, Size, Ext, and a blank line
		/// ends the block. Url is skipped only when null; the others are also skipped when empty.
		/// Example: url "u1", info null, cookie "k=v" writes "Url=u1\r\nCookie=k=v\r\n\r\n".
		/// </summary>
		private static void writeLink(FileStream output, String url, String info, String referer, String cookie, String size, String fileExtension)
		{
			String endLine = "\r\n";
			Byte[] urlToArr	    = url == null						? null : toByteArray("Url=" + toSingleLine(url) + endLine);
			Byte[] infoToArr    = info == null	 || info.Equals("")	? null : toByteArray("Info=" + toSingleLine(info) + endLine);
			Byte[] refToArr	    = referer == null || referer.Equals("")	? null : toByteArray("Referer=" + toSingleLine(referer)+ endLine);
			Byte[] cookieToArr	= cookie == null	 || cookie.Equals("")	? null : toByteArray("Cookie=" + toSingleLine(cookie)+ endLine);
			Byte[] sizeToArr	= size == null	 || size.Equals("")		? null : toByteArray("Size=" + toSingleLine(size)+ endLine);
			Byte[] extToArr		= fileExtension == null	 || fileExtension.Equals("")		? null : toByteArray("Ext=" + toSingleLine(fileExtension)+ endLine);
			Byte[] newLine		= toByteArray(endLine);

			if (urlToArr != null) output.Write(urlToArr, 0, urlToArr.Length);
			if (infoToArr != null) output.Write(infoToArr, 0, infoToArr.Length);
			if (refToArr != null) output.Write(refToArr, 0, refToArr.Length);
			if (cookieToArr != null) output.Write(cookieToArr, 0, cookieToArr.Length);
			if (sizeToArr != null) output.Write(sizeToArr, 0, sizeToArr.Length);
			if (extToArr != null) output.Write(extToArr, 0, extToArr.Length);
			
			output.Write(newLine, 0, newLine.Length);
		}

		/// <summary>
		/// Removing CR and turning LF into a space keeps each value on its one Key= line.
		/// </summary>
		private static String toSingleLine(String value)
		{
			return value.Replace("\r", "").Replace('\n', ' ');
		}

		/// <summary>
		/// Any failure is ignored; the FileStream opened afterwards with FileMode.Create truncates
		/// anyway.
		/// </summary>
		private static void cleanToWrite(String file)
		{
			try
			{
				File.Delete(file);
			}
			catch
			{}
		}

		public Boolean handleLink(String url, String info, String referer, String cookie)
		{
			return handleLinkHelper(url, info, referer, cookie, /*Size*/ null, /*FileExt*/ null);
		}

		public Boolean handleLinkForMediaGrabber(String url, String info, String referer, String cookie, String size, String fileExt)
		{
			return handleLinkHelper(url, info, referer, cookie, size, fileExt);
		}

		private Boolean handleLinkHelper(String url, String info, String referer, String cookie, String size, String fileExt)
		{
			FileStream output	= null;

			try
			{
				String file = preOutput();
				cleanToWrite(file);

				// FileShare.None keeps other processes out while the file is written.
				output			= new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None);
				
				writeLinkType(output, LinkType.Single);
				writeLink(output, url, info, referer, cookie, size, fileExt);
				// Closed before startDownload so the launched program can read it; the Close in
				// finally then repeats on a closed stream.
				output.Close();

				return startDownload(file);
			}
			catch (Exception ex)
			{
				MessageBox.Show(
					null,
					ex.Message + "\n\n" + ex.StackTrace,
					"DAM",
					MessageBoxButtons.OK,
					MessageBoxIcon.Error);
				return false;
			}
			finally
			{
				if (output != null) output.Close();
			}
		}

		private Boolean handleLinksHelper(Object[] links)
		{
			return handleLinksHelper(links, LinkType.MultipleFromWebPage);
		}

		/// <summary>
		/// links is a flat array whose layout depends on linkType, as described on LinkType.
		/// </summary>
		private Boolean handleLinksHelper(Object[] links, LinkType linkType)
		{
			FileStream output	= null;

			try
			{
				String file = preOutput();
				cleanToWrite(file);

				// With three or fewer elements no file is written, yet the download is still
				// started on a path that cleanToWrite has just removed.
				if (links != null && links.Length > 3)
				{
					output				= new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None);

					writeLinkType(output, linkType);

					if (linkType == LinkType.MultipleFromWebPage)
					{
						// Elements 0 and 1 (referer, cookie) form a block with no Url; Url/Info
						// pairs start at index 2. An odd length makes links[i+1] run past the end,
						// and the catch reports that.
						writeLink(output, null, null, /*Referer*/links[0] as String, /*Cookie*/links[1] as String);
						for (int i=2; i<links.Length; i=i+2)
							writeLink(output, /*Url*/links[i] as String, /*Info*/links[i+1] as String, null, null);
					}
					else if (linkType == LinkType.MultipleFromMediaGrabber)
					{
						// Groups of six; a length not divisible by six throws on the last partial
						// group, which the catch reports.
						for (int i=0; i<links.Length; i=i+6)
							writeLink(
									output,
									/*Url*/links[i] as String,
									/*Info*/links[i+1] as String,
									/*Referer*/links[i+2] as String,
									/*Cookie*/links[i+3] as String,
									/*Size*/links[i+4] as String,
									/*FileExt*/links[i+5] as String);
					}
					else
						throw new Exception("Unhandled LinksType: " + linkType);

					output.Close();
				}

				return startDownload(file);
			}
			catch (Exception ex)
			{
				MessageBox.Show(
					null,
					ex.Message + "\n\n" + ex.StackTrace,
					"DAM",
					MessageBoxButtons.OK,
					MessageBoxIcon.Error);
				return false;
			}
			finally
			{
				if (output != null) output.Close();
			}
		}

		/// <summary>
		/// o is an object whose element count is read from the property named
		/// numElementPropertyName and whose items are read by index.
		/// </summary>
		public Boolean handleLinksEx(Object o, String numElementPropertyName)
		{
			try
			{
				Object[] links = DispatchHelpers.getObjectArrayFrom__COMObjectArray(o, numElementPropertyName);
				return handleLinksHelper(links);
			}
			catch (Exception ex)
			{
				// Unlike the other handlers, this shows the message with no caption or icon.
				MessageBox.Show(ex.Message + ex.StackTrace);
				return false;
			}
		}

		public Boolean handleLinks(Object o)
		{
			return handleLinksEx(o, /*numElementPropertyName*/"length");
		}

		public Boolean handleLinksString(String links)
		{
			// Splitting on '\n' alone leaves a trailing '\r' on CRLF lines; toSingleLine strips it
			// when each value is written.
			String[] linksA = links.Split(new char[]{'\n'});
			return handleLinksHelper(linksA);
		}

		public Boolean handleLinksStringArray(String[] links)
		{
			return handleLinksHelper(links);
		}

		public Boolean handleLinksStringArrayForMediaGrabber(String[] links)
		{
			return handleLinksHelper(links, LinkType.MultipleFromMediaGrabber);
		}
	}

	class DispatchHelpers
	{
		internal static Object[] getObjectArrayFrom__COMObjectArray(Object comObject, String numElementPropertyName)
		{

			// Item properties are then read by their index as text, "0", "1" and so on up to count
			// - 1.
			Int32 count = Convert.ToInt32(getPropertyValue(comObject, numElementPropertyName));
			Object[] elements = new object[count];
			for (int i=0; i<count; i++)
				elements[i] = getPropertyValue(comObject, i.ToString());

			return elements;
		}

		internal static Object getPropertyValue(Object dispObject, String property)
		{
            // For a COM object, InvokeMember with GetProperty looks up the named property through
            // IDispatch at run time.
            Type type = dispObject.GetType();
			return type.InvokeMember(property,
				BindingFlags.GetProperty,
				null,
				dispObject,
				null);
		}
	}
}
