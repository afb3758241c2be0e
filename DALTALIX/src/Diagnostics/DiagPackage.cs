/*
 * Gathers the client's diagnostic output, store copy, support, install and temporary folders into
 * one zip file, then encrypts that zip and moves it to a destination folder. Package must run
 * first, because it sets the zip name and path that SendToDestination and Cleanup read. Entry
 * names inside the zip are made relative to the app data folder where possible. The DiagSettings
 * flags decide whether reports and logs are added, and whether Cleanup deletes the working files
 * afterwards.
 */
namespace DALTALIX.Diagnostics {
	using System;
	using System.IO;
	using System.ServiceModel;
	using System.Security.Permissions;
	using System.Security.AccessControl;
	using System.ServiceModel.Description;
	using DALTALIX.Utils;
	using DALTALIX.Base;
	using ICSharpCode.SharpZipLib.Zip;

	using DALTALIX.Event;
	using DALTALIX.Log;

public class DiagPackage : ILogSource {
	/// <summary>
	/// Names of temporary subfolders that Package adds whole, each one only if it exists.
	/// </summary>
	static public string[] TempDirToZip =
		new string[12] {
			"ProviderXml",
			"ArbitratorXml",
			"EnforcerXml",
			"EffectiveXml",
			"EffectiveSettingsXml",
			"AgentStatus",
			"SettingsXml",
			"AgentStatusXml",
			"DiagnosticsXml",
			"SessionXml",
			"PolicyXml",
			"ZIDXml"
			};

	/// <summary>
	/// Holds the same folder names as TempDirToZip. Cleanup does not delete these folders; it
	/// deletes only the files in them whose names begin with the package tag.
	/// </summary>
	static public string[] TempDirToDelete =
		new string[12] {
			"ProviderXml",
			"ArbitratorXml",
			"EnforcerXml",
			"EffectiveXml",
			"EffectiveSettingsXml",
			"AgentStatus",
			"SettingsXml",
			"AgentStatusXml",
			"DiagnosticsXml",
			"SessionXml",
			"PolicyXml",
			"ZIDXml"
			};

	public const string FileBase = "DALTALIXDiagnostics";
	public const string FDEFileBase = "FDEDiagnostics";
	/// <summary>
	/// Appended after ".zip", so a base name of DALTALIXDiagnostics gives DALTALIXDiagnostics.zip.enc.
	/// </summary>
	public const string PACK_EXTENSION = ".enc";

	string m_zipFileName;
	string m_zipFilePath;
	DiagSettings m_settings;
	// we add the suffix, .zip, to making our zip file name
	string m_baseName;
	/// <summary>
	/// File name prefix that Cleanup uses to pick this run's files out of the temporary folders.
	/// </summary>
	string m_packageTag;


	#region ILogSource Member
	public string ObjectName { get { return "Cmd Diagnostics Manager"; } }
	public LogCat LCat { get { return LogCat.DIAG; } }
	public LogCat LCat2 { get { return LogCat.NIL; } }
	public eSensitivity Sensitivity { get { return eSensitivity.mid; } }
	#endregion

	// this is a hard path because it has to agree with the zip file path
	public static string StorePath { 
		get {
			// DiagSecureStore.work writes its store copy to a ZESMStore folder under the same
			// AppDataPath. This path has to match that folder for the copy to be zipped and later
			// deleted.
			return Path.Combine(Service.Directories.AppDataPath, "ZESMStore"); 
		} 
	}

	/// <summary>
	/// The folder the collectors write their output to: Package zips it and Cleanup removes it.
	/// </summary>
	public static string WorkDir { get { return Service.Directories.DiagPath; } }

	public DiagPackage(DiagSettings settings, string baseName, string packageTag) {
		m_settings = settings;
		m_baseName = baseName;
		m_packageTag = packageTag;
		}

	// the filePath is the absolute path of the file we are adding
	// the zipFilePath is the name of the file, as we want it to appear
	// in the zip file
	void ZipAddFile(ZipOutputStream zs, string filePath, string zipFileName) {
		// The buffer is reused for each read, so memory stays at 4 KB whatever the size of the
		// file.
		byte[] buffer = new byte[4096];

		// SharpZipLib's CleanName strips any drive root and leading slashes and turns backslashes
		// into forward slashes, so a full path still gives a valid entry name.
		string entryName = ZipEntry.CleanName(zipFileName);
		FileInfo fInfo = new FileInfo(filePath);

		ZipEntry entry = new ZipEntry(entryName);
		// The entry keeps the source file's last write time (UTC) instead of the time the package
		// was made.
		entry.DateTime = fInfo.LastWriteTimeUtc;
		
		// Setup the entry data as required.
		// Crc and size are handled by the library for seekable streams
		// so no need to do them here.
		zs.PutNextEntry(entry);
		// The entry is already open at this point, so if opening or reading the file fails, the
		// archive keeps an entry holding whatever bytes were written before the error, and
		// packaging goes on.
		try {
			using ( FileStream streamReader = File.OpenRead(filePath)) {

				// Using a fixed size buffer here makes no noticeable difference for output
				// but keeps a lid on memory usage.
				
				int sizeRead;
				// The last read returns 0, and writing 0 bytes adds nothing, so the loop needs no
				// special end step.
				do { sizeRead = streamReader.Read(buffer, 0, buffer.Length);
					zs.Write(buffer, 0, sizeRead);
					}
					while (sizeRead > 0);
				}
		} catch (Exception e) {
			Service.Log.Write(LogSeverity.Fail, this,e, "DiagPackage: Could not add file to zip: {0}", filePath);
			}
		} // ZipAddFile

	// used when relPath is empty
	// or if the filePath does not start with relPath
	void AddFileToZip(ZipOutputStream zs, string relPath, string filePath) {
		// now this is foe a single file - if it is to be in a sub directory
		// you will see this before you do
		string zipFileName;

		// Example: relPath C:\Data\App and file C:\Data\App\Logs\a.log give \Logs\a.log, which
		// CleanName stores as Logs/a.log. A file outside relPath keeps its full path as the entry
		// name.
		if (!String.IsNullOrEmpty(relPath) && filePath.StartsWith(relPath)) {
			// get the file path relative to our app data folder
			zipFileName = filePath.Substring(relPath.Length);
			}
		else {
			// just take the full name, without the path?
			zipFileName = filePath;
			}

		ZipAddFile(zs, filePath, zipFileName);
		}


	/// <summary>
	/// Walks the tree depth first, doing subfolders before the files of the current folder. A path
	/// that does not exist adds nothing and raises no error.
	/// </summary>
	void AddDirectoryToZip(ZipOutputStream zs, string relPath, string path) {
		string[] fileList = null;
		string[] directoryList = null;

		if (Directory.Exists(path)) {
			try {
				directoryList = Directory.GetDirectories(path);
				fileList = Directory.GetFiles(path);
				}
			catch (DirectoryNotFoundException eDirNotFound) {
				Service.Log.Write(LogSeverity.Error, this, eDirNotFound, "Diagnostics: Could not add folder: {0} to zip, not found.", path);
				Service.Log.Write(LogSeverity.Info, this, eDirNotFound, "Diagnostics: Could not add folder: {0} to zip, not found. ", path);
				}
			//array of directories in this folder
			if (directoryList != null) {
				foreach (string folderName in directoryList) {
					AddDirectoryToZip(zs, relPath, folderName);
					}
				}

			//array of files in this folder
			if (fileList != null) {
				foreach (string fileName in fileList) {
					AddFileToZip(zs, relPath, fileName);
					}
				}
			}
		} //AddFolder


	/// <summary>
	/// Sets m_zipFileName and m_zipFilePath, which SendToDestination and Cleanup depend on. Zip64
	/// is off and level 9 gives the strongest compression.
	/// </summary>
	ZipOutputStream NewZipFile(string packageName) {
		// this is the local name
		m_zipFileName = packageName + ".zip";

		// where we are hiding our file
		m_zipFilePath = Service.Directories.GetTempFilePath(m_zipFileName);

		ZipOutputStream zs = new ZipOutputStream(File.Create(m_zipFilePath));
		zs.UseZip64 = UseZip64.Off;
		zs.SetLevel(9);
		return zs;
		}

	/// <summary>
	/// Finish writes the zip's central directory; without it the file cannot be opened as an
	/// archive. Close then releases the file so it can be encrypted.
	/// </summary>
	void CloseZipFile(ZipOutputStream zs) {
		zs.Finish();
		zs.Close();
		}
	
	/// <summary>
	/// Folders that are always included come first; report folders and log folders follow only when
	/// their DiagCat category is on.
	/// </summary>
	public void Package() {
		string basePath = Service.Directories.AppDataPath;

		ZipOutputStream zipStream = NewZipFile(m_baseName);
		try {

		// we package all the subfolders of the AppDataPath

		AddDirectoryToZip(zipStream, basePath, Service.Directories.DiagPath);

		AddDirectoryToZip(zipStream, basePath, StorePath);

		// support files
		AddDirectoryToZip(zipStream, basePath, Service.Directories.SupportPath);

		// Install folder
		string installPath = Service.Directories.GetAppDataFilePath("Install");
		AddDirectoryToZip(zipStream, basePath, installPath);

		// Include files on the ProgramData folder
		string fdeScriptsDir = Service.Directories.GetAppDataFilePath("FDEScripts");
		AddDirectoryToZip(zipStream, basePath, fdeScriptsDir);

		// Temporary folders may lie outside basePath, and then their entries keep the full path as
		// their name.
		foreach (var folder in TempDirToZip) {
			var tempDir = Service.Directories.GetTempFilePath(folder);

			if (Directory.Exists(tempDir)) {
				AddDirectoryToZip(zipStream, basePath, tempDir);
				}
			}

		// Deadman / Reports folders
		if (m_settings.Active(DiagCat.Reports)) {
		
			// Adds the live report, transfer and audit folders, then their archive folders.
			AddDirectoryToZip(zipStream, basePath, Service.Directories.ReportPath);
			AddDirectoryToZip(zipStream, basePath, Service.Directories.TransferPath);
			AddDirectoryToZip(zipStream, basePath, Service.Directories.AuditPath);

			// Deadman Archive / Reports Archive folders
			AddDirectoryToZip(zipStream, basePath, Service.Directories.ArchivePath);
			AddDirectoryToZip(zipStream, basePath, Service.Directories.ArchiveTransferPath);
			AddDirectoryToZip(zipStream, basePath, Service.Directories.ArchiveAuditPath);
			}

		if (m_settings.Active(DiagCat.Logs)) {
			// The FDE archive log folder is added only when it exists, because AddDirectoryToZip
			// skips missing paths.
			AddDirectoryToZip(zipStream, basePath, Service.Directories.LogPath);

			// Include the FDE Archive logs, if present (in case of a FDE disabled system).
			AddDirectoryToZip(zipStream, basePath, Service.Directories.GetLogFilePath("FDEArchive"));
			}

		// The zip must be finished and closed here, before SendToDestination reads it to encrypt
		// it.
		} finally {
			CloseZipFile(zipStream);
			}
		} // Package

	/// <summary>
	/// encrypt the package
	/// move the file to the place we want it
	/// </summary>
	/// <returns>
	/// non zero on failure, the log has details of what went wrong
	/// </returns>
	public int SendToDestination(string packagePath, out string destFilePath) {
		// Example: a zip named DALTALIXDiagnostics.zip gives DALTALIXDiagnostics.zip.enc, written first in
		// the temporary folder.
		string encryptPackName = m_zipFileName + DiagPackage.PACK_EXTENSION;
		string encryptedTemp = Service.Directories.GetTempFilePath( encryptPackName);
		int hr;

		// the result
		destFilePath = String.Empty;

		// encrypt the file
		hr = Secure.File.Encrypt(null, true, m_zipFilePath, encryptedTemp);
		// When encryption fails, the method returns early with that code and destFilePath left
		// empty.
		if (hr != 0) {
			Service.Log.Write(LogSeverity.Error, this, "Diagnostics: File encrypting package: {0} -> {1}, error: {2}", m_zipFilePath, encryptedTemp, hr);
			return hr;
			}

		if (String.IsNullOrEmpty(packagePath)) {
			Service.Log.Write(LogSeverity.Error, this, "No user environement or desktop path or path provided, cannot move package to desktop.");
			// Without a destination, the package stays in the temporary folder.
			packagePath = Service.Directories.GetTempFilePath("");
		}

		// move the file
		destFilePath = Path.Combine(packagePath, encryptPackName);


		// File.Move throws when the target already exists, so any earlier package with the same
		// name is removed first.
		Helper.DeleteFile(this, destFilePath);

		if (File.Exists(encryptedTemp)) {
			try {
				// If the move fails, the caller gets the temporary path as destFilePath, and the
				// return value stays 0.
				File.Move(encryptedTemp, destFilePath);
			} catch (Exception e) {
				Service.Log.Write(LogSeverity.Error, this, e, "File to move diag package, {0} -> {1}", encryptedTemp, destFilePath);
				destFilePath = encryptedTemp;
			}
		}

		return hr;
		} // SendToDestination

	// n.b. the .enc file is not deleted, as it is in a destination folder
	public void Cleanup() {
		// Deletes the diagnostics folder, the store copy and the plain zip. The encrypted package
		// is left in place.
		if (m_settings.KeepTemporaries == false) {
			Helper.DeleteDir(Service.Directories.DiagPath);
			Helper.DeleteDir(StorePath);	// remove the copy of the store written for the pacakge
			Helper.DeleteFile(this, m_zipFilePath);

			// Remove from the following temp folders 
			// any files that starts with the package tag we had just created.
			// This is to prevent duplicates in the offline packages that include a 
			// copy of all temp folders previously created.
			foreach (var folder in TempDirToDelete) {
				var tempDir = Service.Directories.GetTempFilePath(folder);

				try
				{
					if (Directory.Exists(tempDir)) {
						// Example: tag ABC gives the pattern ABC*.*, so files from other packages
						// stay in the folder.
						var allFiles = Directory.GetFiles(tempDir, m_packageTag + "*.*");

						foreach (var file in allFiles) {
							try
							{
								if (File.Exists(file)) {
									File.Delete(file);
								}
							} catch (Exception deleteFileEx) {
								Service.Log.Write(LogSeverity.Report, this, deleteFileEx, "Could not delete file: {0}", file);
							}
						}
					}
				} catch (Exception enumFilesEx) {
					Service.Log.Write(LogSeverity.Report, this, enumFilesEx, "Could not get list of temporary files to delete from '{0}'", tempDir);
				}
				} // foreach
			} // if temporaries not to be kept
		} // cleanup

	} // pkg diag
} //ns DALTALIX.Diagnostics
