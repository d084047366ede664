// Stand-in for DevPower.Net.Ftp, the FTP client that the Update Manager was built against.
// It does real FTP through System.Net's FtpWebRequest.
using System;
using System.IO;
using System.Net;

namespace DevPower.Net
{
	public class Ftp
	{
		private string m_host;
		private NetworkCredential m_credential;

		public void Connect(string host, string user, string password)
		{
			m_host = host;
			m_credential = new NetworkCredential(user, password);
		}

		// Lists the names in the server's root folder.
		public string List()
		{
			using (WebResponse response = Request("", WebRequestMethods.Ftp.ListDirectory).GetResponse())
			using (StreamReader reader = new StreamReader(response.GetResponseStream()))
			{
				return reader.ReadToEnd();
			}
		}

		// Saves the remote file under its own name in localFolder.
		public void GetFile(string remoteFile, string localFolder)
		{
			using (WebResponse response = Request(remoteFile, WebRequestMethods.Ftp.DownloadFile).GetResponse())
			using (Stream source = response.GetResponseStream())
			using (FileStream target = File.Create(Path.Combine(localFolder, Path.GetFileName(remoteFile))))
			{
				source.CopyTo(target);
			}
		}

		public void Disconnect()
		{
			m_host = null;
			m_credential = null;
		}

		private FtpWebRequest Request(string path, string method)
		{
			FtpWebRequest request = (FtpWebRequest)WebRequest.Create("ftp://" + m_host + "/" + path);
			request.Credentials = m_credential;
			request.Method = method;
			request.KeepAlive = false;
			return request;
		}
	}
}
