/*
 * Exports registry keys to .reg files in the diagnostics folder by running regedit on the
 * DiagProcess worker thread. The key list is built from the well-known keys, the keys the client
 * reports that are not already covered, and, when the Registry category is on, the whole hives. It
 * then writes an index, RegDumpIdx.xml, that maps each key to its file, and exports every key in
 * turn.
 */
namespace DALTALIX.Diagnostics {
	using System;
	using System.IO;
	using System.Windows;
	using System.Text;
	using System.Xml;
	using System.Collections.Generic;
	using DALTALIX.Utils;

	using DALTALIX.Event;
	using DALTALIX.Base;
	using DALTALIX.Log;
	using DALTALIX.CSD;

public class DiagRegEdit : DiagProcess, IEventProducer {

	// request for the list of registry keys known to the client
	const long REQUEST_REG_KEY_LIST = 9007;

	/// <summary>
	/// In each entry, Tag is the output file name and Value is the key path. The values also serve
	/// as prefixes for skipping reported keys that are already covered.
	/// </summary>
	public static TaggedString[] wellKnownKeyList = new TaggedString[] {
		new TaggedString("Novell-DALTALIX.reg", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Novell-DALTALIX"),
		new TaggedString("Uninstall_Reg_Key.reg", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{D6C5BB8D-8A3A-495F-8252-DF4E0731209B}"),
		new TaggedString("Install_Reg_Key.reg", "HKEY_CLASSES_ROOT\\Installer\\Products\\D8BB5C6DA3A8F5942825FDE4701302B9"),
		new TaggedString("Novell-FDE.reg", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Novell-FDE")
		};

	/// <summary>
	/// Whole hives are added only when DiagCat.Registry is on, and that category is off by default
	/// in DiagSettings.
	/// </summary>
	public static TaggedString[] FullRegKeyList = new TaggedString[] {
		new TaggedString("localMachine.reg", "HKEY_LOCAL_MACHINE"),
		new TaggedString("root.reg", "HKEY_CLASSES_ROOT"),
		new TaggedString("currentUser.reg", "HKEY_CURRENT_USER")
		};

	DiagSettings m_settings;

	public DiagRegEdit(DiagSettings settings,ComponentManagerAbstract mgr, IEventProducer producer, XmlEvent eventArg)
	: base(mgr, producer, eventArg) {
		m_settings = settings;
		}

	public override string ObjectName { get { return base.ObjectName + ": " + FileName; } }
	public string FileName { get { return "RegEdit"; } }

	static string Quote(string value) {
		// Removes embedded quotes, then wraps the value in quotes. Example: a"b becomes "ab", and
		// null becomes "".
		return "\"" + (value ?? String.Empty).Replace("\"", String.Empty) + "\"";
		}

	void ExportReg(string fileName, string keyName) {
		Service.Log.Write(LogSeverity.Report, this, "DiagRegEdit, exporting: {0}, to {1}", keyName, fileName);
		// Uses the parent of the system folder, so C:\Windows\System32 gives
		// C:\Windows\regedit.exe.
		string regeditPath = System.IO.Path.Combine(Service.Directories.WindowsPath,"regedit.exe");
		try {
			// The old export is removed first, so a failed export does not leave a stale file
			// behind.
			RemoveFile(fileName);
			// /s runs silently and /e exports the key. The file name is relative, so it resolves
			// against the working directory, DiagPath.
			Helper.ExecuteCommand(LCat, regeditPath, "/s /e " + Quote(fileName) + " " + Quote(keyName), Service.Directories.DiagPath, true);
			}
		catch (Exception ex) {
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("{0} failed: {1}", ObjectName, ex.ToString());
			// A failed export leaves a text file named after the .reg file, for example
			// RegDump0.reg.txt, holding the exception.
			Helper.WriteUTF8File(Helper.MakeFilePath(fileName + ".txt", Service.Directories.DiagPath, false), sb.ToString());
			}
		}

	public override void work(ComponentManagerAbstract mgr, object obj, DALTALIXThread threadInfo) {
		//force a catch all here
		try {
			// A display request exports nothing, but the finally block still reports the event as
			// applied.
			if ( Display == false) {
				List<TaggedString> regKeyList = new List<TaggedString>();

				if (m_settings.Active(DiagCat.RegKeyList)) {
					foreach (TaggedString keyPair in wellKnownKeyList) {
						regKeyList.Add(keyPair);
						}

					// ask for a list of RegKeys
					string doc = Operation.Request(this, eSensitivity.mid, DALTALIXFeature.CSD, REQUEST_REG_KEY_LIST, null);

					// if the client doesn't know - then we will record some info here
					if ( ! String.IsNullOrEmpty(doc)) {
						int keyCount = 0;
						XmlDocument dataDoc = new XmlDocument();

						dataDoc.LoadXml(doc);
						// Keys under a prefix already in the list are skipped, and this includes
						// keys added earlier in the same loop. New keys are named RegDump0.reg,
						// RegDump1.reg and so on in the order they arrive.
						foreach( XmlNode node in dataDoc.SelectNodes("//RegKeyList/RegKey")) {
							bool bHaveIt = false;
							string baseKey = node.Attributes.GetNamedItem("base").InnerText;

							foreach( TaggedString keyPrefix in regKeyList) {
								if (baseKey.StartsWith(keyPrefix.Value))	{
									bHaveIt = true;
									break;
									}
								}

							if ( ! bHaveIt) {
								TaggedString info = new TaggedString("RegDump" + keyCount.ToString() + ".reg",baseKey);
								regKeyList.Add(info);
								keyCount++;
								}
							}
						} // if we got a list
					} // list reg keys

				// is this dump full dump. We may not always want this
				if ( m_settings.Active(DiagCat.Registry)) {
					foreach (TaggedString keyPair in FullRegKeyList) {
						regKeyList.Add(keyPair);
						}
					} // getting full keys

				// write the index document to the manifest
				XmlDocument inDoc;
				XmlNode inDocRoot;
				// The index is written before any export runs, and a failure to write it is
				// ignored.
				XmlHelper.CreateDocument("IndexList", out inDoc, out inDocRoot);
				{
				foreach (TaggedString taggedString in regKeyList) {
					XmlNode regKeyNode = XmlHelper.AddElement("Element", null, inDocRoot, null);
					XmlHelper.AddAttribute<string>("Key", taggedString.Value, regKeyNode);
					XmlHelper.AddAttribute<string>("File", taggedString.Tag, regKeyNode);
					}
				string regIndexFileName = Service.Directories.GetDiagFilePath("RegDumpIdx.xml");
				try {
					Helper.WriteUTF8File(regIndexFileName, XmlHelper.FormatOutput(inDoc));
					}
				catch { }
				}// write the index


				foreach (TaggedString keyPair in regKeyList) {
					ExportReg(keyPair.Tag, keyPair.Value);
					}

				} // displpay
			}

		catch (Exception ex) {
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("{0} failed: general catch, {1}", ObjectName, ex.ToString());
			// Any other failure stops the remaining exports and is recorded in RegEdit.txt.
			Helper.WriteUTF8File(Helper.MakeFilePath(FileName + ".txt", Service.Directories.DiagPath, false), sb.ToString());
		}
		finally {
			base.work(mgr, obj, threadInfo);
			}
		} // work
		} // DiagRegEdit
	} // ns DALTALIX.Diagnostics
