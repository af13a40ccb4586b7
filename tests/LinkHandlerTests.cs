// The tests run one at a time (one class): they read the output folder and change the registry entry.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Velrinia.Application.DownloadAcceleratorManager.Stubs;
using Xunit;

namespace Velrinia.Application.DownloadAcceleratorManager.Tests
{
	/// <summary>
	/// Each test judges a LinkHandler call by the links files it adds to the output folder and by
	/// any form left open, since failing calls are expected to return false and show a box titled
	/// "DAM".
	/// </summary>
	public class LinkHandlerTests
	{
		/// <summary>
		/// Expected file for the page tests: header "1", a Referer and Cookie block, then one Url
		/// and Info block per link, each block ended by an empty CRLF line.
		/// </summary>
		private const String PAGE_LINKS = "1\r\nReferer=http://site/\r\nCookie=id=7\r\n\r\nUrl=http://site/a.zip\r\nInfo=A\r\n\r\nUrl=http://site/b.zip\r\nInfo=B\r\n\r\n";

		private static String[] linksFiles()
		{
			// Creating the folder first keeps GetFiles from throwing before anything has been
			// written.
			Directory.CreateDirectory(LinkHandler.OUTPUT_DIR_PATH);
			return Directory.GetFiles(LinkHandler.OUTPUT_DIR_PATH, "dam*.in");
		}

		/// <summary>
		/// Makes the call with a timer that closes any message box it shows, and gives the box's title.
		/// </summary>
		private static Boolean call(Func<LinkHandler, Boolean> handOn, out String messageBoxTitle)
		{
			String title = null;
			// A Windows Forms timer ticks on this thread, so it can fire only while the call runs
			// a message loop, as a modal box does.
			Timer timer = new Timer();
			timer.Interval = 200;
			timer.Tick += delegate
			{
				// ToArray copies the list because closing a form removes it from OpenForms during
				// the loop.
				foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToArray())
				{
					// With several forms open, the last one's title is the one kept.
					title = form.Text;
					form.Close();
				}
			};
			timer.Start();
			Boolean result = handOn(new LinkHandler());
			// Stopping right after the call keeps a late tick from closing a form shown by the
			// next test.
			timer.Stop();
			messageBoxTitle = title;
			return result;
		}

		/// <summary>
		/// Makes the call, which must return true with no message box, and gives each links file it wrote.
		/// </summary>
		private static String[] linksWritten(Func<LinkHandler, Boolean> handOn)
		{
			// Files from earlier runs stay in the folder, so this list is subtracted afterwards to
			// leave only the new ones.
			String[] before = linksFiles();
			String title;
			Assert.True(call(handOn, out title));
			Assert.Null(title);
			return linksFiles().Except(before).Select(File.ReadAllText).ToArray();
		}

		private static void assertFailsWithMessageBox(Func<LinkHandler, Boolean> handOn)
		{
			String title;
			Assert.False(call(handOn, out title));
			Assert.Equal("DAM", title);
		}

		[Fact]
		public void handleLinkWritesOneRecordOfTypeZero()
		{
			String[] written = linksWritten(h => h.handleLink("http://site/a.zip", "Line one\r\nline two", "http://site/", "id=7"));
			// A single link gets header "0", and the CRLF inside its description is expected to
			// become one space.
			Assert.Equal(new String[]{"0\r\nUrl=http://site/a.zip\r\nInfo=Line one line two\r\nReferer=http://site/\r\nCookie=id=7\r\n\r\n"}, written);
		}

		[Fact]
		public void handleLinkForMediaGrabberAddsSizeAndExtAndLeavesOutEmptyFields()
		{
			// The empty description and null cookie give no Info or Cookie line.
			String[] written = linksWritten(h => h.handleLinkForMediaGrabber("http://site/v.mp4", "", "http://site/", null, "1024", "mp4"));
			Assert.Equal(new String[]{"0\r\nUrl=http://site/v.mp4\r\nReferer=http://site/\r\nSize=1024\r\nExt=mp4\r\n\r\n"}, written);
		}

		[Fact]
		public void handleLinksReadsScriptArray()
		{
			Object array = ScriptArray.create(new String[]{"http://site/", "id=7", "http://site/a.zip", "A", "http://site/b.zip", "B"});
			Assert.Equal(new String[]{PAGE_LINKS}, linksWritten(h => h.handleLinks(array)));
		}

		[Fact]
		public void handleLinksStringSplitsCrLfLines()
		{
			String lines = "http://site/\r\nid=7\r\nhttp://site/a.zip\r\nA\r\nhttp://site/b.zip\r\nB";
			Assert.Equal(new String[]{PAGE_LINKS}, linksWritten(h => h.handleLinksString(lines)));
		}

		[Fact]
		public void handleLinksStringArrayWithOddCountFails()
		{
			// Five strings leave the last link without its description, making the count odd.
			assertFailsWithMessageBox(h => h.handleLinksStringArray(new String[]{"http://site/", "id=7", "http://site/a.zip", "A", "http://site/b.zip"}));
		}

		[Fact]
		public void handleLinksStringArrayWithThreeElementsWritesNoFileYetStartsManager()
		{
			// Three strings leave the only link without its description; this call is still
			// expected to succeed, writing no file.
			Assert.Empty(linksWritten(h => h.handleLinksStringArray(new String[]{"http://site/", "id=7", "http://site/a.zip"})));
		}

		[Fact]
		public void mediaGrabberLinksWriteGroupsOfSix()
		{
			String[] written = linksWritten(h => h.handleLinksStringArrayForMediaGrabber(new String[]{
				"http://site/a.mp4", "A", "http://site/", "id=7", "10", "mp4",
				"http://site/b.flv", "B", "http://site/", "id=8", "20", "flv"}));
			// Media grabber groups are expected under header "2", each group of six becoming Url,
			// Info, Referer, Cookie, Size and Ext lines.
			Assert.Equal(new String[]{"2\r\nUrl=http://site/a.mp4\r\nInfo=A\r\nReferer=http://site/\r\nCookie=id=7\r\nSize=10\r\nExt=mp4\r\n\r\n"
				+ "Url=http://site/b.flv\r\nInfo=B\r\nReferer=http://site/\r\nCookie=id=8\r\nSize=20\r\nExt=flv\r\n\r\n"}, written);
		}

		[Fact]
		public void mediaGrabberLinksWithPartialGroupFail()
		{
			// Seven strings leave one beyond a whole group of six.
			assertFailsWithMessageBox(h => h.handleLinksStringArrayForMediaGrabber(new String[]{
				"http://site/a.mp4", "A", "http://site/", "id=7", "10", "mp4", "http://site/b.flv"}));
		}

		[Fact]
		public void runMediaGrabberStartsIt()
		{
			Assert.Empty(linksWritten(h => h.runMediaGrabber()));
		}

		[Fact]
		public void programFolderComesFromRegistry()
		{
			String folder = LinkHandler.getProgramFolderPath();
			Assert.True(File.Exists(Path.Combine(folder, "mgrabber.exe")));
			// The folder path is expected without a trailing separator, since the executable path
			// adds its own backslash.
			Assert.Equal(folder + "\\daman.exe", LinkHandler.getProgramExecutablePath());
		}

		[Fact]
		public void programFolderWithoutRegistryEntryIsHandlersOwn()
		{
			// Opened writable so the value can be removed; the finally block puts it back for
			// later tests.
			RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\Velrinia\\Download Accelerator Manager", true);
			Object programFolder = key.GetValue("programFolder");
			key.DeleteValue("programFolder");
			try
			{
				// The expected fallback is the handler assembly's folder from its CodeBase URI,
				// written with backslashes and ending in one.
				String expected = Path.GetDirectoryName(new Uri(typeof(LinkHandler).Assembly.CodeBase).LocalPath).TrimStart('/').Replace('/', '\\') + "\\";
				Assert.Equal(expected, LinkHandler.getProgramFolderPath());
			}
			finally
			{
				key.SetValue("programFolder", programFolder);
				key.Close();
			}
		}
	}
}
