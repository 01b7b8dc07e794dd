using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WindowsApplication1;
using Xunit;

namespace WebCopy.Tests
{
	// The FTP server that sender and receiver share; its folder plays the other computer.
	public class FtpServer : IDisposable
	{
		/// <summary>
		/// A random name under the temp folder gives each run an empty server folder; tests put
		/// local files in its parent to keep them out of it.
		/// </summary>
		public readonly string Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private readonly Process process;

		public FtpServer()
		{	Directory.CreateDirectory(Root);
			process = Process.Start(new ProcessStartInfo("/usr/bin/python3",
				"-m pyftpdlib -i 127.0.0.1 -p 21 -w -u tester -P secret -d " + Root)
				{ UseShellExecute = false, RedirectStandardError = true });
			// Reads stderr asynchronously so the server's output is drained rather than left
			// sitting in the redirected pipe.
			process.BeginErrorReadLine();
			// Polls until port 21 accepts a connection, up to 101 tries 100 ms apart (about 10 s),
			// then rethrows the last SocketException.
			for(int i = 0; ; i++)
			{	try
				{	new TcpClient("127.0.0.1", 21).Close();
					return;
				}
				catch(SocketException)
				{	if(i == 100)
						throw;
					Thread.Sleep(100);
				}
			}
		}

		public void Dispose()
		{	process.Kill();
			process.WaitForExit();
			// Deletes recursively, so any files the tests left on the server go with it.
			Directory.Delete(Root, true);
		}
	}

	// One class: Form1 sets the process's working folder, so two forms must not run at once.
	public class Form1Tests : IClassFixture<FtpServer>
	{
		private const string PROTOCOL_FILE = "wc941gi.prt";
		/// <summary>
		/// 2500 bytes, exactly the sum of PartSizes.
		/// </summary>
		private static readonly byte[] Data = Enumerable.Range(0, 2500).Select(i => (byte)(i * 7 + i / 256)).ToArray();
		private static readonly int[] PartSizes = { 1000, 1000, 500 };
		private readonly FtpServer server;

		public Form1Tests(FtpServer server)
		{	this.server = server;
		}

		private static Form1 Open(string host, string password)
		{	Form1 form = new Form1();
			form.Show();
			Find(form, "tbServer").Text = host;
			Find(form, "tbUser").Text = "tester";
			Find(form, "tbPassword").Text = password;
			return form;
		}
		/// <summary>
		/// Searches nested controls too, and throws if no control has the name, since it indexes
		/// the first match.
		/// </summary>
		private static Control Find(Form1 form, string name)
		{	return form.Controls.Find(name, true)[0];
		}
		/// <summary>
		/// PerformClick raises Click only when the button can be selected, so its tab is selected
		/// first to make it visible.
		/// </summary>
		private static void Press(Form1 form, string tab, string button)
		{	((TabControl)Find(form, "tabControl1")).SelectedTab = (TabPage)Find(form, tab);
			((Button)Find(form, button)).PerformClick();
		}
		/// <summary>
		/// Part names carry six zero-padded digits; for example, Part(0) gives "wc000000.wcfp".
		/// </summary>
		private static string Part(int i)
		{	return String.Format("wc{0:d6}.wcfp", i);
		}
		private string OnServer(string name)
		{	return Path.Combine(server.Root, name);
		}
		// The transfer protocol of Data sent in parts of 1 kB
		private static string Protocol(string fileName)
		{	return String.Join(Environment.NewLine, fileName, "3", "1000", "500", "");
		}
		private void PutTransfer(string fileName)
		{	File.WriteAllText(OnServer(PROTOCOL_FILE), Protocol(fileName));
			// The offset trails i, so the parts start at 0, 1000 and 2000 and take 1000, 1000 and
			// 500 bytes.
			for(int i = 0, offset = 0; i < 3; offset += PartSizes[i++])
				File.WriteAllBytes(OnServer(Part(i)), Data.Skip(offset).Take(PartSizes[i]).ToArray());
		}
		// What the receiver does on the server: wait for the whole file, read it, delete it.
		private byte[] Take(string name, long size)
		{	string path = OnServer(name);
			// Waits up to 300 × 100 ms = 30 s for the file to reach the expected size, since an
			// upload may show up partly written.
			for(int i = 0; i < 300 && !(File.Exists(path) && new FileInfo(path).Length == size); i++)
				Thread.Sleep(100);
			// If the file never appeared, this returns an empty array, which fails the later byte
			// comparison rather than throwing here.
			if(!File.Exists(path))
				return new byte[0];
			byte[] bytes = File.ReadAllBytes(path);
			File.Delete(path);
			return bytes;
		}

		[Fact]
		public void SendUploadsProtocolAndPartsAsTheReceiverTakesThem()
		{	string file = Path.Combine(server.Root, "..", "sent.bin");
			File.WriteAllBytes(file, Data);
			string protocol = null;
			List<byte[]> parts = new List<byte[]>();
			Thread receiver = new Thread(() =>
			{	protocol = System.Text.Encoding.UTF8.GetString(Take(PROTOCOL_FILE, Protocol("sent.bin").Length));
				for(int i = 0; i < 3; i++)
					parts.Add(Take(Part(i), PartSizes[i]));
			});
			// Started before the click so it is already taking files while the send runs on the
			// test thread.
			receiver.Start();
			using(Form1 form = Open("127.0.0.1", "secret"))
			{	Find(form, "tbFile").Text = file;
				// Part size in kB, matching the 1000-byte parts in Protocol.
				Find(form, "tbSize").Text = "1.0";
				Press(form, "tabPage1", "btnSend");
				receiver.Join();
				Assert.Equal(Protocol("sent.bin"), protocol);
				Assert.Equal(Data, parts.SelectMany(p => p).ToArray());
				Assert.EndsWith("Transfer completed!", Find(form, "tbOutput").Text);
			}
			File.Delete(file);
			// A relative path, so this removes a copy in the process's working folder, which Form1
			// sets; Take already deleted the server copy.
			File.Delete(PROTOCOL_FILE);
		}

		[Fact]
		public void ReceiveDownloadsDeletesAndJoinsTheParts()
		{	PutTransfer("received.bin");
			using(Form1 form = Open("127.0.0.1", "secret"))
			{	Press(form, "tabPage2", "btnReceive");
				Assert.EndsWith("TRANSFER COMPLETE", Find(form, "tbOutput").Text);
				// The joined file is written under its protocol name in the working folder.
				Assert.Equal(Data, File.ReadAllBytes("received.bin"));
				// Form1 must have deleted the protocol and every part after downloading them.
				Assert.Empty(Directory.GetFileSystemEntries(server.Root));
				File.Delete("received.bin");
			}
		}

		[Fact]
		public void BadInfoLoginOrProtocolStopsTheJob()
		{	using(Form1 form = Open("", "secret"))
			{	Find(form, "tbFile").Text = Path.Combine(server.Root, "..", "nothing.bin");
				Press(form, "tabPage1", "btnSend");
				Assert.EndsWith("ERROR: Invalid info", Find(form, "tbOutput").Text);
				Assert.Empty(Directory.GetFileSystemEntries(server.Root));
			}
			using(Form1 form = Open("127.0.0.1", "secret"))
			{	Find(form, "tbFile").Text = typeof(Form1).Assembly.Location;
				Find(form, "tbSize").Text = "0";
				Press(form, "tabPage1", "btnSend");
				Assert.EndsWith("ERROR: Invalid info", Find(form, "tbOutput").Text);
			}
			using(Form1 form = Open("127.0.0.1", "wrong"))
			{	Press(form, "tabPage2", "btnReceive");
				Assert.EndsWith("Logging to server.....failure", Find(form, "tbOutput").Text);
			}
			// ".." as the transferred file name must be refused when the protocol is parsed.
			File.WriteAllText(OnServer(PROTOCOL_FILE), Protocol(".."));
			using(Form1 form = Open("127.0.0.1", "secret"))
			{	Press(form, "tabPage2", "btnReceive");
				Assert.EndsWith("Parsing transfer protocol.....failure", Find(form, "tbOutput").Text);
			}
		}

		[Fact]
		public void HelpShowsTheWelcomeText()
		{	string caption = null, text = null;
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 200;
			// A WinForms Timer ticks on the UI thread, so it fires only while a message loop runs.
			// Any open form with a private msgbox_text field is taken as the help box.
			timer.Tick += (sender, e) =>
			{	foreach(Form open in Application.OpenForms)
				{	FieldInfo textField = open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
					if(textField != null)
					{	timer.Stop();
						caption = open.Text;
						text = (string)textField.GetValue(open);
						open.Close();
						return;
					}
				}
			};
			using(Form1 form = Open("", ""))
			{	timer.Start();
				((Button)Find(form, "btnHelp")).PerformClick();
			}
			Assert.Equal("Web Copy help", caption);
			Assert.StartsWith("Welcome to Web Copy", text);
		}
	}
}
