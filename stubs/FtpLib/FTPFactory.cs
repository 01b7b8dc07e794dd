// Stand-in for the outside FTP client class FtpLib.FTPFactory, which no registry serves:
// only the members Form1 calls, handing the FTP work to FluentFTP. Every refused call throws.
using System;
using System.IO;
using FluentFTP;

namespace FtpLib
{
	public class FTPFactory
	{
		private FtpClient client;
		private string remoteHost, remoteUser, remotePass;
		private bool debug;

		public void setDebug(bool debug)
		{	this.debug = debug;
		}
		public void setRemoteHost(string remoteHost)
		{	this.remoteHost = remoteHost;
		}
		public void setRemoteUser(string remoteUser)
		{	this.remoteUser = remoteUser;
		}
		public void setRemotePass(string remotePass)
		{	this.remotePass = remotePass;
		}

		public void login()
		{	if(client != null)
				client.Dispose();
			client = new FtpClient(remoteHost, remoteUser, remotePass, 21);
			client.Config.LogToConsole = debug;
			client.Connect();
		}

		public void upload(string fileName, bool resume)
		{	if(client.UploadFile(fileName, Path.GetFileName(fileName),
				resume ? FtpRemoteExists.Resume : FtpRemoteExists.Overwrite) == FtpStatus.Failed)
				throw new IOException("Upload failed: " + fileName);
		}

		public long getFileSize(string fileName)
		{	long size = client.GetFileSize(fileName);
			if(size < 0)
				throw new IOException("No such file: " + fileName);
			return size;
		}

		public void download(string remFileName)
		{	download(remFileName, remFileName, false);
		}
		public void download(string remFileName, string locFileName, bool resume)
		{	if(client.DownloadFile(locFileName, remFileName,
				resume ? FtpLocalExists.Resume : FtpLocalExists.Overwrite) == FtpStatus.Failed)
				throw new IOException("Download failed: " + remFileName);
		}

		public void deleteRemoteFile(string fileName)
		{	client.DeleteFile(fileName);
		}
	}
}
