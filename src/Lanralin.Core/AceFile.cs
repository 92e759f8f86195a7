/*
 * One process-wide instance resolves paths under Folder, which starts as the application base
 * directory and can be changed. GetUserFiles lists the matching files of a subfolder, or none when
 * it does not exist; TryReadUserXmlFile loads an XML document, logging and returning false on I/O
 * or XML errors.
 */
namespace Lanralin.Core
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Xml;

	/// <summary>
	/// The library's files, under one root folder per process
	/// </summary>
	public class AceFile
	{
		public static readonly AceFile Instance = new AceFile();

		private AceFile()
		{
			Folder = AppDomain.CurrentDomain.BaseDirectory;
		}

		public string Folder { get; set; }

		public List<FileInfo> GetUserFiles(string userId, string folder, string pattern)
		{
			var dir = new DirectoryInfo(Path.Combine(Folder, folder));
			if (!dir.Exists)
			{
				return new List<FileInfo>();
			}
			return dir.GetFiles(pattern).ToList();
		}

		public bool TryReadUserXmlFile(string userId, XmlDocument doc, string fileName)
		{
			string path = Path.Combine(Folder, fileName);
			// Only IOException and XmlException are caught; any other exception reaches the
			// caller.
			try
			{
				doc.Load(path);
				return true;
			}
			catch (Exception ex) when (ex is IOException || ex is XmlException)
			{
				Logger.WriteException(ex, "Failed to read " + path);
				return false;
			}
		}
	}
}
