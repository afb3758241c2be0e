/*
 * Copies the client's three encrypted stores, with their upgrade version files, into a ZESMStore
 * folder under AppDataPath. Each store entry is read through its store and written again encrypted
 * with the public key. DiagPackage then zips this folder and Cleanup deletes it.
 */
namespace DALTALIX.Diagnostics {
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Windows;
	using System.Text;
	using DALTALIX.Utils;
	using DALTALIX.Event;
	using DALTALIX.Base;
	using DALTALIX.Log;


public class DiagSecureStore : DiagProcess {

	public const string PACKAGE_ENCRYPTED_EXT = ".enc";
	/// <summary>
	/// Has the same value as PACKAGE_ENCRYPTED_EXT, so every copied entry ends in .enc whichever
	/// branch wrote it.
	/// </summary>
	public const string STORE_ENCRYPTED_EXT = ".enc";

	public DiagSecureStore(ComponentManagerAbstract mgr, IEventProducer producer, XmlEvent eventArg)
	: base(mgr, producer, eventArg) {
		}

	public override string ObjectName { get { return base.ObjectName + ": " + FileName; } }
	public string FileName { get { return "SStore"; } }

  /// <summary>
  /// Removes the last extension and picks a branch. Store.enc and Store2.enc are read as raw bytes
  /// by their full name. policy.xml.enc is read as text by policy.xml, reformatted and written as
  /// policy.xml.enc. Any other entry is read as text and written unchanged. The return value is the
  /// read result; write errors come out as exceptions.
  /// </summary>
  int ExtractEncryptedFile(Store.EncStore store, string path, string fileName) {
    int hr =0;
    // name without encrypted extention
    string noEncFileName = Path.GetFileNameWithoutExtension(fileName);
    if ( String.Compare("Store",noEncFileName,true) == 0 || String.Compare("Store2",noEncFileName,true) == 0) {
      byte[] payload;
      hr = store.ReadFile(fileName, out payload);
      if ( hr == (int)ErrorCode.Success) {
		Secure.File.WriteWithPublicKey(Path.Combine(path, noEncFileName + STORE_ENCRYPTED_EXT), payload);
        }                      
      } // store file
    else if (noEncFileName.EndsWith(".XML", StringComparison.OrdinalIgnoreCase)) {
      string payload;
      hr = store.ReadEncryptedFile(noEncFileName,out payload);
      if ( hr == (int)ErrorCode.Success) {
        Secure.File.WriteUTF8WithPublicKey(Path.Combine(path,noEncFileName + STORE_ENCRYPTED_EXT),XmlHelper.FormatOutput(payload));
        }
      } // standard encryprted
    else {
      string payload;
      hr = store.ReadEncryptedFile(noEncFileName,out payload); 
      if ( hr == (int)ErrorCode.Success) {
	    Secure.File.WriteUTF8WithPublicKey(Path.Combine(path, noEncFileName + STORE_ENCRYPTED_EXT), payload);
        }
      } // standard encrypted
    return hr;
    } // ExtractEncryptedFile

  // we will write only encrypted files, using our public key
  public void ExtractStore(string outPath) {
	// prepare the path
    try {
      // Wipes any earlier copy. An IO error is logged and extraction continues.
      if ( Directory.Exists(outPath))
        Directory.Delete(outPath,true);
      Directory.CreateDirectory(outPath);
      }
    catch (IOException ex) {
      Service.Log.Write(LogSeverity.Report, this, ex, "Creating sub-directories: {0}", outPath);
      }

	// extract dfac.xml
	ExtractUpgradeFile( outPath, Store.ServiceStore.UpgradeVersionFilePath());

	// serice store
	using (Store.ServiceStore store = new Store.ServiceStore("ZESM Store Diag", false, false)) {
		// Each store goes into a subfolder named after its store.
		string storePath = Path.Combine(outPath,store.StoreName);
		ExtractStore(storePath, store);
		}//ServiceStore

	ExtractUpgradeFile( outPath, Store.ZIDStore.UpgradeVersionFilePath());
	using (Store.ZIDStore store = new Store.ZIDStore("ZID Store Diag",false,false,"ENC")) {
		string storePath = Path.Combine(outPath,store.StoreName);
		ExtractStore(storePath, store);
		} // ZID store

	ExtractUpgradeFile( outPath, Store.CommonStore.UpgradeVersionFilePath());
	using (Store.CommonStore store = new Store.CommonStore("Common Store Diag", false, false, "")) {
		string storePath = Path.Combine( outPath, store.StoreName);
		ExtractStore(storePath, store);
		}//Common store
	}//ExtractStore

	// copy the upgrade version file to the folder indicated
	void ExtractUpgradeFile(string outpath, string upgradeFilePath) {
	// The version file is copied as text, and only if it exists.
	if ( File.Exists(upgradeFilePath)) {
		string destFilePath = Path.Combine(outpath, Path.GetFileName(upgradeFilePath));
		string line = Helper.ReadStringFromFile(upgradeFilePath);
		Helper.WriteUTF8File(destFilePath, line);
		}
	}

	// extract all of the store to the folder indicated
	void ExtractStore(string outpath, Store.EncStore store) {
	// prepare the path
	try {
		// Each store's folder is recreated empty before its entries are written.
		if ( Directory.Exists(outpath))
			Directory.Delete(outpath,true);
		Directory.CreateDirectory(outpath);
		}
	catch (Exception ex) {
		Service.Log.Write(LogSeverity.Report, this, ex, "ExtractStore: Creating sub-directories: {0}", outpath);
		}

	int hr = 0;
	  string[] entries;
      // Entries are handled one by one, each inside its own try block, so a single unreadable
      // entry does not stop the rest.
      hr = store.List(out entries);
      foreach (string entryName in entries) {
		// special case - the lock file cannot be read by Window service account
        if (String.Compare(Path.GetFileName(entryName),"dfac.lck",true) == 0)
          continue;
        try {
          hr = (int)ErrorCode.Success;
		 // this is an encypted file
          if ( entryName.EndsWith(store.EncryptionExt,StringComparison.InvariantCultureIgnoreCase)) {
            // An entry that ends in the store's encryption extension goes through
            // ExtractEncryptedFile.
            hr = ExtractEncryptedFile(store,outpath,entryName);
            } // encrypted
          else {
            hr = (int)ErrorCode.Success;
			byte[] payload;
            // Plain entries are copied as raw bytes and gain .enc, so a.bin becomes a.bin.enc.
            hr = store.ReadFile(entryName,out payload);
            if ( hr == (int)ErrorCode.Success) {
              Secure.File.WriteWithPublicKey(Path.Combine(outpath,entryName + PACKAGE_ENCRYPTED_EXT),payload);
              }
            } // standard file
          if ( hr != (int)ErrorCode.Success) {
            // Failure codes are logged in hex and the loop moves on to the next entry.
            Service.Log.Write(LogSeverity.Report, this, "ExtractStore: Extracting file: {0} failed, hr = 0x{1:x}",entryName, hr);
            }
          } // try
        catch (Exception ex) {
          Service.Log.Write(LogSeverity.Report, this, ex, "ExtractStore: Extracting file: {0}", entryName);
          } // catch
        }
      } // ExtractStore

  public override void work(ComponentManagerAbstract mgr, object obj, DALTALIXThread threadInfo) {
    //force a catch all here
    try {
      if ( Display == false) {
		// Builds the same location as DiagPackage.StorePath, so the package picks up this copy.
		string storePath = Helper.MakeFilePath("ZESMStore",Service.Directories.AppDataPath,false);
        ExtractStore(storePath);
        }
      }
    catch (Exception ex) {
      StringBuilder sb = new StringBuilder();
      sb.AppendFormat("{0} failed: {1}",ObjectName, ex);
      // Any error that escapes extraction is recorded in SStore.txt in the diagnostics folder.
      Helper.WriteUTF8File(Helper.MakeFilePath(FileName + ".txt", Service.Directories.DiagPath, false), sb.ToString());
      }
    finally {
      // Runs whether extraction succeeded or not, so the event is always reported as applied.
      base.work(mgr, obj ,threadInfo);
      }
    }// work
    }// DiagSecureStore
  }// ns DALTALIX.Diagnostics
