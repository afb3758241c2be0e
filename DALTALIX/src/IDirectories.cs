/*
 * The folders of the product as Service.Directories holds them (Directories implements it): each
 * folder's path, and for each a method that gives the path of a file in it.
 */
using System;

namespace DALTALIX
{
	public interface IDirectories
	{
		string FolderPath(Environment.SpecialFolder folder);
		string MakeFilePath(string fileName, string directory, bool bCreateDirectory);
		string StorePath { get; }
		string GetStoreFilePath(string fileName, bool createDir);
		string AppDataPath { get; }
		string GetAppDataFilePath(string fileName);
		string TempPath { get; }
		string GetTempFilePath(string fileName);
		string ReportPath { get; }
		string GetReportFilePath(string fileName);
		string TransferPath { get; }
		string GetTransferFilePath(string fileName);
		string AuditPath { get; }
		string GetAuditFilePath(string fileName);
		string ArchivePath { get; }
		string GetArchiveFilePath(string fileName);
		string ArchiveTransferPath { get; }
		string GetArchiveTransferFilePath(string fileName);
		string ArchiveAuditPath { get; }
		string GetArchiveAuditFilePath(string fileName);
		string LogPath { get; }
		string GetLogFilePath(string fileName);
		string DiagPath { get; }
		string GetDiagFilePath(string fileName);
		string TestPath { get; }
		string GetTestFilePath(string fileName);
		string TestReportPath { get; }
		string GetTestReportFilePath(string fileName);
		string SupportPath { get; }
		string GetSupportFilePath(string fileName);
		string WindowsPath { get; }
		string GetWindowsFilePath(string fileName);
		string SystemPath { get; }
		string GetSystemFilePath(string fileName);
		string ExecPath { get; }
		string GetExecFilePath(string fileName);
		string ResourcePath { get; }
		string GetResourceFilePath(string fileName);
		string EffectiveXSDPath { get; }
		string PolicyXSDPath { get; }
		string ReportXSDPath { get; }
		void LoadBase();
		string RegKeyPath { get; }
		bool LoadRegistryKeys();
		bool Load();
		void Unload();
	}
}
