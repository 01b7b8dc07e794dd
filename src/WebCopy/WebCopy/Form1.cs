/*
 * Moves one local file between two machines, using a shared FTP server as a relay. The sender
 * writes a four-line protocol file (file name, part count, part size, last-part size), uploads it
 * and waits until it disappears from the server. It then cuts the file into numbered part files
 * and uploads them one at a time. The receiver polls for the protocol, downloads it and deletes
 * the remote copy, then polls for each part, downloads it, deletes it remotely and finally joins
 * the parts. Remote deletions are the only signal between the two sides, and the g_ fields carry
 * the transfer state between the steps.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using FtpLib;

namespace WindowsApplication1
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		/// <summary>
		/// One client object shared by every step: LoginToServer sets its host and credentials, and
		/// all later uploads, downloads, size queries and deletes reuse that session.
		/// </summary>
		FTPFactory ftp = new FTPFactory();

		// File to protocol the transfer preparation
		private const string PROTOCOL_FILE = "wc941gi.prt";

		#region Właściwości (Properties)
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Button btnBrowse;
		private System.Windows.Forms.TextBox tbServer;
		private System.Windows.Forms.TextBox tbUser;
		private System.Windows.Forms.TextBox tbPassword;
		private System.Windows.Forms.TextBox tbFile;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.TextBox tbSize;
		private System.Windows.Forms.TextBox tbOutput;
		/// <summary>
		/// Filled by CheckFormFilled on the sending side or by ReadProtocol on the receiving side,
		/// then read by the transfer steps that follow.
		/// </summary>
		private string g_strServer;
		private string g_strUser;
		private string g_strPassword;
		private string g_strFile;
		/// <summary>
		/// Bytes per part, taken from the kB text times 1000, so "20" gives 20,000.
		/// </summary>
		private long g_lPartSize;
		/// <summary>
		/// Always at least one, because CheckFormFilled adds one to the quotient.
		/// </summary>
		private long g_lNumParts;
		/// <summary>
		/// Byte count of the final part, from 0 up to g_lPartSize minus one.
		/// </summary>
		private long g_lLastPartSize;
		private System.Windows.Forms.TabControl tabControl1;
		private System.Windows.Forms.TabPage tabPage1;
		private System.Windows.Forms.TabPage tabPage2;
		private System.Windows.Forms.Button btnSend;
		private System.Windows.Forms.Button btnReceive;
		private System.Windows.Forms.Button btnHelp;
		private long g_lFileSize;
		private System.ComponentModel.Container components = null;
		#endregion //Właściwości

		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.tbServer = new System.Windows.Forms.TextBox();
			this.btnSend = new System.Windows.Forms.Button();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.tbUser = new System.Windows.Forms.TextBox();
			this.tbPassword = new System.Windows.Forms.TextBox();
			this.tbFile = new System.Windows.Forms.TextBox();
			this.label4 = new System.Windows.Forms.Label();
			this.btnBrowse = new System.Windows.Forms.Button();
			this.label5 = new System.Windows.Forms.Label();
			this.tbSize = new System.Windows.Forms.TextBox();
			this.label6 = new System.Windows.Forms.Label();
			this.tbOutput = new System.Windows.Forms.TextBox();
			this.tabControl1 = new System.Windows.Forms.TabControl();
			this.tabPage1 = new System.Windows.Forms.TabPage();
			this.tabPage2 = new System.Windows.Forms.TabPage();
			this.btnReceive = new System.Windows.Forms.Button();
			this.btnHelp = new System.Windows.Forms.Button();
			this.tabControl1.SuspendLayout();
			this.tabPage1.SuspendLayout();
			this.tabPage2.SuspendLayout();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(64, 16);
			this.label1.TabIndex = 1;
			this.label1.Text = "FTP server:";
			// 
			// tbServer
			// 
			this.tbServer.Location = new System.Drawing.Point(80, 16);
			this.tbServer.Name = "tbServer";
			this.tbServer.Size = new System.Drawing.Size(136, 20);
			this.tbServer.TabIndex = 2;
			this.tbServer.Text = "";
			// 
			// btnSend
			// 
			this.btnSend.Location = new System.Drawing.Point(40, 64);
			this.btnSend.Name = "btnSend";
			this.btnSend.Size = new System.Drawing.Size(120, 24);
			this.btnSend.TabIndex = 3;
			this.btnSend.Text = "Go";
			this.btnSend.Click += new System.EventHandler(this.btnSend_Click);
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(8, 48);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(64, 23);
			this.label2.TabIndex = 4;
			this.label2.Text = "User name:";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(8, 80);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(64, 23);
			this.label3.TabIndex = 5;
			this.label3.Text = "Password:";
			// 
			// tbUser
			// 
			this.tbUser.Location = new System.Drawing.Point(80, 48);
			this.tbUser.Name = "tbUser";
			this.tbUser.Size = new System.Drawing.Size(136, 20);
			this.tbUser.TabIndex = 6;
			this.tbUser.Text = "";
			// 
			// tbPassword
			// 
			this.tbPassword.Location = new System.Drawing.Point(80, 80);
			this.tbPassword.Name = "tbPassword";
			this.tbPassword.PasswordChar = '*';
			this.tbPassword.Size = new System.Drawing.Size(80, 20);
			this.tbPassword.TabIndex = 7;
			this.tbPassword.Text = "";
			// 
			// tbFile
			// 
			this.tbFile.Location = new System.Drawing.Point(72, 8);
			this.tbFile.Name = "tbFile";
			this.tbFile.ReadOnly = true;
			this.tbFile.Size = new System.Drawing.Size(96, 20);
			this.tbFile.TabIndex = 8;
			this.tbFile.Text = "";
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(0, 8);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(72, 23);
			this.label4.TabIndex = 9;
			this.label4.Text = "File to copy:";
			// 
			// btnBrowse
			// 
			this.btnBrowse.Location = new System.Drawing.Point(168, 8);
			this.btnBrowse.Name = "btnBrowse";
			this.btnBrowse.Size = new System.Drawing.Size(32, 23);
			this.btnBrowse.TabIndex = 10;
			this.btnBrowse.Text = "<<";
			this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(8, 40);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(48, 23);
			this.label5.TabIndex = 11;
			this.label5.Text = "Transfer";
			// 
			// tbSize
			// 
			this.tbSize.Location = new System.Drawing.Point(56, 40);
			this.tbSize.MaxLength = 6;
			this.tbSize.Name = "tbSize";
			this.tbSize.Size = new System.Drawing.Size(80, 20);
			this.tbSize.TabIndex = 12;
			this.tbSize.Text = "20";
			this.tbSize.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.tbSize_KeyPress);
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(144, 40);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(64, 23);
			this.label6.TabIndex = 13;
			this.label6.Text = "kB at once";
			// 
			// tbOutput
			// 
			this.tbOutput.BackColor = System.Drawing.SystemColors.Control;
			this.tbOutput.Location = new System.Drawing.Point(8, 104);
			this.tbOutput.Multiline = true;
			this.tbOutput.Name = "tbOutput";
			this.tbOutput.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.tbOutput.Size = new System.Drawing.Size(208, 120);
			this.tbOutput.TabIndex = 14;
			this.tbOutput.Text = "";
			this.tbOutput.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.tbOutput_KeyPress);
			// 
			// tabControl1
			// 
			this.tabControl1.Controls.Add(this.tabPage1);
			this.tabControl1.Controls.Add(this.tabPage2);
			this.tabControl1.Location = new System.Drawing.Point(8, 232);
			this.tabControl1.Name = "tabControl1";
			this.tabControl1.SelectedIndex = 0;
			this.tabControl1.Size = new System.Drawing.Size(208, 120);
			this.tabControl1.TabIndex = 15;
			// 
			// tabPage1
			// 
			this.tabPage1.Controls.Add(this.label4);
			this.tabPage1.Controls.Add(this.tbFile);
			this.tabPage1.Controls.Add(this.btnBrowse);
			this.tabPage1.Controls.Add(this.label5);
			this.tabPage1.Controls.Add(this.tbSize);
			this.tabPage1.Controls.Add(this.label6);
			this.tabPage1.Controls.Add(this.btnSend);
			this.tabPage1.Location = new System.Drawing.Point(4, 22);
			this.tabPage1.Name = "tabPage1";
			this.tabPage1.Size = new System.Drawing.Size(200, 94);
			this.tabPage1.TabIndex = 0;
			this.tabPage1.Text = "Send";
			// 
			// tabPage2
			// 
			this.tabPage2.Controls.Add(this.btnReceive);
			this.tabPage2.Location = new System.Drawing.Point(4, 22);
			this.tabPage2.Name = "tabPage2";
			this.tabPage2.Size = new System.Drawing.Size(200, 94);
			this.tabPage2.TabIndex = 1;
			this.tabPage2.Text = "Receive";
			// 
			// btnReceive
			// 
			this.btnReceive.Location = new System.Drawing.Point(40, 40);
			this.btnReceive.Name = "btnReceive";
			this.btnReceive.Size = new System.Drawing.Size(120, 24);
			this.btnReceive.TabIndex = 14;
			this.btnReceive.Text = "Go";
			this.btnReceive.Click += new System.EventHandler(this.btnReceive_Click);
			// 
			// btnHelp
			// 
			this.btnHelp.Location = new System.Drawing.Point(168, 80);
			this.btnHelp.Name = "btnHelp";
			this.btnHelp.Size = new System.Drawing.Size(48, 23);
			this.btnHelp.TabIndex = 16;
			this.btnHelp.Text = "help";
			this.btnHelp.Click += new System.EventHandler(this.btnHelp_Click);
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(224, 358);
			this.Controls.Add(this.btnHelp);
			this.Controls.Add(this.tabControl1);
			this.Controls.Add(this.tbPassword);
			this.Controls.Add(this.tbUser);
			this.Controls.Add(this.tbServer);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.tbOutput);
			this.Name = "Form1";
			this.Text = "Web copy";
			this.Load += new System.EventHandler(this.Form1_Load);
			this.tabControl1.ResumeLayout(false);
			this.tabPage1.ResumeLayout(false);
			this.tabPage2.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new Form1());
		}

		/// <summary>
		/// Runs the send steps on the UI thread, each only if the previous one returned true.
		/// Application.DoEvents keeps the window repainting during the blocking work. Because it
		/// also processes clicks, the inputs and buttons are locked first so no second transfer can
		/// start from this form mid-run.
		/// </summary>
		private void btnSend_Click(object sender, System.EventArgs e)
		{
			// User can't change after clicking button
			tbFile.ReadOnly     = true;
			tbPassword.ReadOnly = true;
			tbServer.ReadOnly   = true;
			tbSize.ReadOnly     = true;
			tbUser.ReadOnly     = true;
			btnBrowse.Enabled   = false;
			btnReceive.Enabled  = false;
			btnSend.Enabled     = false;

			bool bResult = CheckFormFilled(true);
			Application.DoEvents();
			if(bResult)
				bResult = LoginToServer();
			Application.DoEvents();
			if(bResult)
				bResult = CreateProtocol();
			Application.DoEvents();
			if(bResult)
				bResult = UploadProtocol();
			Application.DoEvents();
			if(bResult)
				bResult = WaitForProtocolRetreival();
			Application.DoEvents();
			if(bResult)
				bResult = TransferFile();

			// Release fields for new input
			tbFile.ReadOnly     = false;
			tbPassword.ReadOnly = false;
			tbServer.ReadOnly   = false;
			tbSize.ReadOnly     = false;
			tbUser.ReadOnly     = false;
			btnBrowse.Enabled   = true;
			btnReceive.Enabled  = true;
			btnSend.Enabled     = true;
		}

		/// <summary>
		/// Receive counterpart of btnSend_Click. CheckFormFilled(false) skips the file and size
		/// calculation, because ReadProtocol later supplies those values from the sender.
		/// </summary>
		private void btnReceive_Click(object sender, System.EventArgs e)
		{
			// User can't change after clicking button
			tbFile.ReadOnly     = true;
			tbPassword.ReadOnly = true;
			tbServer.ReadOnly   = true;
			tbSize.ReadOnly     = true;
			tbUser.ReadOnly     = true;
			btnBrowse.Enabled   = false;
			btnReceive.Enabled  = false;
			btnSend.Enabled     = false;

			bool bResult = CheckFormFilled(false);
			Application.DoEvents();
			if(bResult)
				bResult = LoginToServer();
			Application.DoEvents();
			if(bResult)
				bResult = DownloadProtocol();
			Application.DoEvents();
			if(bResult)
				bResult = ReadProtocol();
			Application.DoEvents();
			if(bResult)
				bResult = ReceiveFile();
			Application.DoEvents();
			if(bResult)
				bResult = ConcatenateFile();

			// Release fields for new input
			tbFile.ReadOnly     = false;
			tbPassword.ReadOnly = false;
			tbServer.ReadOnly   = false;
			tbSize.ReadOnly     = false;
			tbUser.ReadOnly     = false;
			btnBrowse.Enabled   = true;
			btnReceive.Enabled  = true;
			btnSend.Enabled     = true;
		}
		private void btnBrowse_Click(object sender, System.EventArgs e)
		{
			OpenFileDialog dlg = new OpenFileDialog();
			dlg.Multiselect = false;
			dlg.Title = "Select file to webcopy";
			dlg.RestoreDirectory=true;
			// Multiselect is off, so FileNames holds exactly the one chosen path.
			if (dlg.ShowDialog() == DialogResult.OK)
			   tbFile.Text = dlg.FileNames[0];
		}

		private void btnHelp_Click(object sender, System.EventArgs e)
		{
			string strInfo = "";
			strInfo += "Welcome to Web Copy\r\n\r\n";
			strInfo += "You can copy programs from one computer to another using this program. "; 
			strInfo += "It should work through proxys and firewalls, ";
			strInfo += "the computers only need to be able to access the same FTP server.\r\n\r\n";
			strInfo += "To copy a file from one computer (sender) to another (receiver), follow ";
			strInfo += "the following steps:\r\n\r\n";
			strInfo += "1) Enter the same FTP server address, username and password on both computers\r\n";
			strInfo += "2) Fill in the 'send' tab fields on the sender and press 'Go'\r\n";
			strInfo += "3) Select the 'Receive' tab on the receiver and press 'Go'\r\n";
			strInfo += "    (The order of steps 2 and 3 does not matter)\r\n\r\n";
			strInfo += "Text fields:\r\n\r\n";
			strInfo += "FTP server:\t\tAddress (URL or IP) of the FTP server to use. Do not enter a port number.\r\n";
			strInfo += "User name & Password:\tSelf-explanatory, I hope...\r\n";
			strInfo += "File to copy:\t\tUse << to select a file to send.\r\n";
			strInfo += "Transfer X kB at once:\tYou will need at least 2*X free space on the server\r\n\r\n";
			strInfo += "This application was programmed by Pavel Dvorak. You may use and distribute it if you like. ";
			strInfo += "You are not allowed to decompile and/or modify the program. ";
			strInfo += "Please note that in the present state, the application is not fault-proof. ";
			strInfo += "If anything goes wrong, you will have to do the whole transfer again, but please send me details. ";

			MessageBox.Show(this, strInfo, "Web Copy help");
		}
		/// <summary>
		/// Lets through digits, backspace (char 8) and '.', so fractional sizes such as "1.5" can
		/// be typed. CheckFormFilled parses them with the invariant culture, where '.' is the
		/// decimal separator.
		/// </summary>
		private void tbSize_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{	if(!Char.IsNumber(e.KeyChar) && e.KeyChar!=(char)8 && e.KeyChar!='.')
				e.Handled = true;
		}
		/// <summary>
		/// Swallowing every key keeps the log box from being edited by typing.
		/// </summary>
		private void tbOutput_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			e.Handled = true;
		}

		private void Form1_Load(object sender, System.EventArgs e)
		{
			// The protocol file and part files use relative names, so this puts them, and the
			// received file, in the executable's folder.
			Directory.SetCurrentDirectory(Path.GetDirectoryName(Application.ExecutablePath));
		}

		/// <summary>
		/// Six-digit zero padding gives matching names on both sides, e.g. i = 7 gives
		/// "wc000007.wcfp".
		/// </summary>
		private string FilePart(long i)
		{
			return String.Format("wc{0}.wcfp", i.ToString("d6"));
		}

		private bool CheckFormFilled(bool bSending)
		{	// Do we have anything in the form??
			g_strServer   = tbServer.Text.Trim();	
			g_strUser     = tbUser.Text.Trim();
			g_strPassword = tbPassword.Text.Trim();	
			g_strFile     = tbFile.Text.Trim();
			// The size text must be non-empty in both modes; the file path is required only when
			// sending.
			if(g_strServer == "" || g_strUser == "" ||
				((g_strFile == "" && bSending) || tbSize.Text.Trim()==""))
				{tbOutput.AppendText(Environment.NewLine);
				 tbOutput.AppendText("ERROR: Invalid info");
				 return false;
				}
			
			// get part size, total length and number of parts
			if(bSending)
			{	try
				{	g_lPartSize = (long)(Convert.ToDecimal(tbSize.Text.Trim(),System.Globalization.CultureInfo.InvariantCulture) * 1000);
					// Any failure here is reported as invalid input, for example unparsable size
					// text, a missing file, or a size of "0", which makes the division below
					// throw.
					FileInfo fi = new FileInfo(g_strFile);
					g_lFileSize = fi.Length;
					// Example: a 45,000-byte file with 20,000-byte parts gives 45,000/20,000 + 1 =
					// 3 parts and a last part of 45,000 − 40,000 = 5,000. A 40,000-byte file also
					// gives 3 parts, with a final part of 0 bytes.
					g_lNumParts = g_lFileSize/g_lPartSize + 1;
					g_lLastPartSize = g_lFileSize-(g_lNumParts-1)*g_lPartSize;
				}
				catch(Exception)
				{	tbOutput.AppendText(Environment.NewLine);
					tbOutput.AppendText("ERROR: Invalid info");
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// Wraps login so any exception becomes false and stops the button's chain.
		/// </summary>
		private bool LoginToServer()
		{
			tbOutput.AppendText(Environment.NewLine);
			tbOutput.AppendText("------------");
			tbOutput.AppendText(Environment.NewLine);
			tbOutput.AppendText("Logging to server");

			ftp.setDebug(true);
			ftp.setRemoteHost(g_strServer);
			ftp.setRemoteUser(g_strUser);
			ftp.setRemotePass(g_strPassword);
			try
			{ftp.login();
			}
			catch(Exception)
			{	tbOutput.AppendText(".....failure");
				return false;
			}
			tbOutput.AppendText(".....success");
			return true;
		}
		/// <summary>
		/// Writes the name without its directory, then the three counts, one per line. ReadProtocol
		/// reads them back in the same order.
		/// </summary>
		private bool CreateProtocol()
		{	tbOutput.AppendText(Environment.NewLine);
			tbOutput.AppendText("Creating transfer protocol");

			// Write to file
			StreamWriter txto=new StreamWriter(PROTOCOL_FILE);
			txto.AutoFlush=true;
			txto.WriteLine(Path.GetFileName(g_strFile));
			txto.WriteLine(String.Format("{0}",g_lNumParts));
			txto.WriteLine(String.Format("{0}",g_lPartSize));
			txto.WriteLine(String.Format("{0}",g_lLastPartSize));
			txto.Close();
			//See if it was really written
			if(File.Exists(PROTOCOL_FILE))
			{	tbOutput.AppendText(".....success");
				return true;
			}
			else
			{	tbOutput.AppendText(".....failure");
				return false;
			}
		}
		/// <summary>
		/// The local protocol file is sent under the same name that the receiver polls for.
		/// </summary>
		private bool UploadProtocol()
		{	tbOutput.AppendText(Environment.NewLine);
			tbOutput.AppendText("Uploading transfer protocol");
			try
			{	ftp.upload(PROTOCOL_FILE,false);
			}
			catch(Exception)
			{	tbOutput.AppendText(".....failure");
				return false;
			}
			tbOutput.AppendText(".....success");
			return true;
		}
		/// <summary>
		/// Polls every two seconds until the size query throws, which is taken as the receiver
		/// having deleted the protocol. Any exception counts as success, and there is no time
		/// limit.
		/// </summary>
		private bool WaitForProtocolRetreival()
		{	tbOutput.AppendText(Environment.NewLine);
			tbOutput.AppendText("Waiting for client");
			while(true)
			{	try
				{	ftp.getFileSize(PROTOCOL_FILE);
				}
				catch(Exception)
				{	tbOutput.AppendText(".....success");
					return true;
				}
				Thread.Sleep(2000);
				Application.DoEvents();
			}
		}
		private bool TransferFile()
		{	for(long i=0;i<g_lNumParts;i++)
			{	// Synchronize via a file part 2 parts behind
				// Before uploading part i, waits until part i−2 has been deleted by the receiver,
				// so at most two parts sit on the server at once. This matches the 2×X space the
				// help text asks for. For example, part index 2 waits for index 0.
				if(i>1)
				{	tbOutput.AppendText(Environment.NewLine);
					tbOutput.AppendText("Waiting for client");
					bool bSuccess=false;
					do
					{	try
						{	ftp.getFileSize(FilePart(i-2));
							Application.DoEvents();
						}
						catch(Exception)
						{	tbOutput.AppendText(".....success");
							Application.DoEvents();
							bSuccess=true;
						}
						if(!bSuccess)
							Thread.Sleep(1000);
					}while(!bSuccess); 
					// On failure, we'll never upload
				}

				// Create part
				tbOutput.AppendText(Environment.NewLine);
				tbOutput.AppendText(String.Format("Uploading part {0} of {1}",i+1,g_lNumParts));
				// The source is reopened for each part and positioned at part size × i; with
				// 20,000-byte parts, index 2 starts at byte 40,000.
				FileStream fso = new FileStream(g_strFile,FileMode.Open);
				FileStream fspo = new FileStream(FilePart(i),FileMode.Create);
				fso.Seek(g_lPartSize*i,SeekOrigin.Begin);
				long lPartSize = 0;
				// Only the final index uses the shorter remainder length computed in
				// CheckFormFilled.
				if(i == g_lNumParts-1)
					lPartSize = g_lLastPartSize;
				else
					lPartSize = g_lPartSize;
				for(long j=0;j<lPartSize;j++)
					fspo.WriteByte((byte)(fso.ReadByte()));
				fso.Close();
				fspo.Close();

				// Upload part
				try
				{	ftp.upload(FilePart(i),false);
					Application.DoEvents();
				}
				catch(Exception)
				{	tbOutput.AppendText(".....failure");
					Application.DoEvents();
					return false;
				}

				// O.K.
				File.Delete(FilePart(i));
			}
			tbOutput.AppendText(Environment.NewLine);
			tbOutput.AppendText("Transfer completed!");
			return true;
		}
		/// <summary>
		/// Polls once a second until the protocol's size can be read, then downloads it. Deleting
		/// the remote copy afterwards is what ends WaitForProtocolRetreival on the sender.
		/// </summary>
		private bool DownloadProtocol()
		{	tbOutput.AppendText(Environment.NewLine);
			tbOutput.AppendText("Waiting for transfer protocol");
			bool bSuccess;
			do
			{	bSuccess = true;
				try
				{	ftp.getFileSize(PROTOCOL_FILE);
					Application.DoEvents();
				}
				catch(Exception)
				{	bSuccess = false;
					Thread.Sleep(1000);
					Application.DoEvents();
				}
				if(bSuccess)
				{	try
					{	ftp.download(PROTOCOL_FILE);
						Application.DoEvents();
					}
					catch(Exception)
					{	tbOutput.AppendText(".....failure");
						Application.DoEvents();
						return false;
					}
				}
			}while(!bSuccess);

			// Notify sender that download was successful
			tbOutput.AppendText(".....success");
			tbOutput.AppendText(Environment.NewLine);
			tbOutput.AppendText("Notifying sender");
			try
			{	ftp.deleteRemoteFile(PROTOCOL_FILE);
				Application.DoEvents();
			}
			catch(Exception)
			{	tbOutput.AppendText(".....failure");
				return false;
			}
			tbOutput.AppendText(".....successful");
			return true;
		}
		/// <summary>
		/// Reads the four lines in the order CreateProtocol wrote them. GetFileName drops any
		/// directory part, and empty, "." and ".." names are refused, so the output file is created
		/// only in the working directory.
		/// </summary>
		private bool ReadProtocol()
		{	tbOutput.AppendText(Environment.NewLine);
			tbOutput.AppendText("Parsing transfer protocol");
			StreamReader txti=new StreamReader(PROTOCOL_FILE);
			g_strFile       = Path.GetFileName(txti.ReadLine());
			g_lNumParts     = Convert.ToInt64(txti.ReadLine());
			g_lPartSize     = Convert.ToInt64(txti.ReadLine());
			g_lLastPartSize = Convert.ToInt64(txti.ReadLine());
			txti.Close();
			// The local protocol is removed once parsed, so it isn't left beside the received
			// file.
			File.Delete(PROTOCOL_FILE);
			if(String.IsNullOrEmpty(g_strFile) || g_strFile == "." || g_strFile == "..")
			{	tbOutput.AppendText(".....failure");
				return false;
			}
			tbOutput.AppendText(".....success");
			return true;
		}
		/// <summary>
		/// For each part, retries every two seconds until the remote size equals the expected size.
		/// That is g_lLastPartSize for the final index and g_lPartSize otherwise, so a part still
		/// being uploaded is not fetched early.
		/// </summary>
		private bool ReceiveFile()
		{	for(long i=0;i<g_lNumParts;i++)
			{	tbOutput.AppendText(Environment.NewLine);
				tbOutput.AppendText(String.Format("Transfering part {0} of {1}",i+1,g_lNumParts));
				bool bSuccess=true;
				do
				{	bSuccess=true;
					try
					{	long lFileSize = ftp.getFileSize(FilePart(i));
						Application.DoEvents();
						// See if we already have the complete file...
						if(((i==g_lNumParts-1) && (lFileSize!=g_lLastPartSize)) ||
							((i<g_lNumParts-1) && (lFileSize!=g_lPartSize)))
						{	//If not, throw exception
							// Throwing reuses the catch block's wait-and-retry path for a size
							// mismatch.
							throw(new Exception());
						}
					}
					catch(Exception)
					{	bSuccess=false;
						Thread.Sleep(2000);
						Application.DoEvents();
					}
					if(bSuccess)
					{	try
						{	ftp.download(FilePart(i),FilePart(i),false);
							Application.DoEvents();
						}
						catch(Exception)
						{	tbOutput.AppendText(".....failure");
							return false;
						}
					}
				}while(!bSuccess);

				// Tell sender part received
				tbOutput.AppendText(Environment.NewLine);
				tbOutput.AppendText("Notifying sender");
				// Deleting part i on the server lets the sender's wait in TransferFile proceed to
				// part i+2.
				try
				{	ftp.deleteRemoteFile(FilePart(i));
					Application.DoEvents();
				}
				catch(Exception)
				{	tbOutput.AppendText(".....failure");
					Application.DoEvents();
					return false;
				}
				tbOutput.AppendText(".....success");
			}
			return true;
		}
		/// <summary>
		/// Creates or overwrites the output, copies every full-size part and then the final part
		/// with its own length, and deletes each local part after copying. Handling the last part
		/// separately also covers the single-part case, where the loop runs zero times.
		/// </summary>
		private bool ConcatenateFile()
		{	tbOutput.AppendText(Environment.NewLine);
			tbOutput.AppendText("Concatenating file parts");
			FileStream fso=new FileStream(g_strFile,FileMode.Create);
			for(long i=0;i<g_lNumParts-1;i++)
			{	FileStream fspi=new FileStream(FilePart(i),FileMode.Open);
				for(long j=0;j<g_lPartSize;j++)
					fso.WriteByte((byte)(fspi.ReadByte()));
				fspi.Close();
				File.Delete(FilePart(i));
				Application.DoEvents();
			}
			FileStream fspl=new FileStream(FilePart(g_lNumParts-1),FileMode.Open);
			for(long j=0;j<g_lLastPartSize;j++)
				fso.WriteByte((byte)(fspl.ReadByte()));
			fspl.Close();
			File.Delete(FilePart(g_lNumParts-1));
			fso.Close();
			tbOutput.AppendText(".....success");
			tbOutput.AppendText(Environment.NewLine);
			tbOutput.AppendText("TRANSFER COMPLETE");
			return true;
		}
	}
}
