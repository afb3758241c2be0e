/*
 * Wraps a filter driver's control device. Each request builds a marshaled input structure and
 * signs the bytes after its AUTHENTICATION block with the driver GUID, which the constructor reads
 * from the registry. It then opens the device through Control, issues the request, and closes the
 * device again in a finally block. Driver events are pulled rather than pushed: RegisterForEvents
 * hands the driver an event handle, WaitForReportEvent waits on it, and HandleEvents or
 * GetModifyEvent fetches each pending event and dispatches it to an ISesEventHandler, whose
 * answers go back through Ack and the ...ToDriver methods. SetUserBuffer must run before encrypt
 * or decrypt events arrive, because those events are handed the one shared buffer. The static
 * members install, verify, enable, disable and remove the four services in ServiceNames, together
 * with their .sys files and registry entries.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;

using System.Collections.Generic;
using System.IO;
using Microsoft.Win32.SafeHandles;
using DALTALIX.Primitives;

namespace DALTALIX.DriverIO.SES
{
  public class SESDriver : IDisposable
  {
    #region Fields
    /// <summary>
    /// Registry path under HKEY_LOCAL_MACHINE. The constructor reads the driver GUID from this key,
    /// and AddRSDSettings and RemoveRSDSettings write the RemovablePolicy value in the same key.
    /// </summary>
    const string ZESDT_REGISTRY_CLIENT_PARAMETERS = @"SYSTEM\CurrentControlSet\Services\ZESDT\Parameters";
    /// <summary>
    /// Device path handed to Driver.Open on every request; the constructor assigns the same value
    /// again.
    /// </summary>
    private string m_deviceName = @"\\.\OSRDT";
    /// <summary>
    /// Static, so every instance's constructor writes the same subkey into it; only the constructor
    /// reads it, to build m_keyName.
    /// </summary>
    static private string m_subKey;
    /// <summary>
    /// Full key name, the HKEY_LOCAL_MACHINE root plus a backslash plus the subkey, from which
    /// Driver.GetGuidForDriver fills m_szGuid.
    /// </summary>
    private string m_keyName;
    /// <summary>
    /// Text passed to the Driver object and appended to the start and completion log lines of every
    /// request.
    /// </summary>
    private string m_description;
    private static string m_HKLM_Root = "HKEY_LOCAL_MACHINE";
    private string m_filterName;
    /// <summary>
    /// Every install, verify, enable, disable and cleanup loop walks this list in this order, and
    /// FileList derives its .sys names from it. Because it is a public mutable static, changing its
    /// contents changes what all of those touch.
    /// </summary>
    public static List<string> ServiceNames = new List<string> { "zesdt", "zesds", "zesocc", "zesdisk" };
    /// <summary>
    /// Key used by Driver.Auth. If the registry holds no GUID it stays null or empty, and every
    /// signed request then throws SESException with code 6 before the device is opened.
    /// </summary>
    private string m_szGuid;
    /// <summary>
    /// Holds the device handle. Control opens it and each request method closes it in its finally
    /// block, so no handle stays open between requests.
    /// </summary>
    private Driver m_driver;
    /// <summary>
    /// Auto-reset event created once by RegisterForEvents and handed to the driver;
    /// WaitForReportEvent waits on it and Dispose closes it.
    /// </summary>
    private IntPtr m_hEvent = IntPtr.Zero;

    private const string ZESDT_SERVICE_NAME = "zesdt";
    private const string ZESDS_SERVICE_NAME = "zesds";
    private const string ZESOCC_SERVICE_NAME = "zesocc";
    private const string ZESDISK_SERVICE_NAME = "zesdisk";

    /// <summary>
    /// Size in bytes of the shared buffer that SetUserBuffer allocates and registers with the
    /// driver.
    /// </summary>
    static int MEMORY_BUFFER_SIZE = 65536;
    /// <summary>
    /// The single buffer shared with the driver. It is null until SetUserBuffer runs, and it is set
    /// back to null only after the driver accepts a reclaim.
    /// </summary>
    private UnmanagedMemory m_sharedMemory;
    #endregion Fields

    #region Constructors

    public SESDriver(string description)
    {
      m_description = description;
      m_deviceName = @"\\.\OSRDT";
      m_subKey = ZESDT_REGISTRY_CLIENT_PARAMETERS;
      m_filterName = "ZESDT";
      // With the constants above this yields
      // HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\ZESDT\Parameters.
      m_keyName = m_HKLM_Root + '\\' + m_subKey;
      m_driver = new Driver(m_description, m_deviceName);
      m_hEvent = IntPtr.Zero;
      // Nothing is checked here. A missing GUID only shows up later, when Auth or AuthBuffer
      // throws on the first signed request.
      Driver.GetGuidForDriver(m_keyName, ref m_szGuid);
      m_sharedMemory = null;
    }

    /// <summary>
    /// The finalizer calls Dispose(false), which skips the shared buffer and the Driver object and
    /// only closes the event handle.
    /// </summary>
    ~SESDriver()
    {
      Dispose(false);
    }
    #endregion Constructors

    #region Methods

    protected virtual void Dispose(bool disposing)
    {
      // Managed cleanup runs only on an explicit Dispose. The shared buffer is reclaimed before
      // the Driver is disposed, because ClearUserBuffer still sends its reclaim request through
      // m_driver.
      if (disposing)
      {
        if (m_sharedMemory != null)
        {
          ClearUserBuffer();
        }
        if (m_driver != null)
        {
          m_driver.Dispose();
          m_driver = null;
        }
      }

      // Runs on both the Dispose and the finalizer path, since the event handle is an unmanaged
      // Win32 resource.
      if (m_hEvent != IntPtr.Zero)
      {
        Native.Win32.kernel.CloseHandle(m_hEvent);
        m_hEvent = IntPtr.Zero;
      }
    }

    /// <summary>
    /// Single entry point for device requests. It opens the device first, so callers never open it
    /// themselves. It returns the Win32 status code instead of throwing, which leaves each caller
    /// to decide which codes count as errors.
    /// </summary>
    protected int Control(uint dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize,
      IntPtr lpOutBuffer, int nOutBufferSize, ref int lpBytesReturned)
    {
      Open();
      return m_driver.Control(dwIoControlCode, lpInBuffer, nInBufferSize, lpOutBuffer, nOutBufferSize, ref lpBytesReturned);
    }

    #endregion

    #region Properties

    public string FilterName
    {
      get
      {
        return m_filterName;
      }
    }

    public List<string> FileList
    {
      get
      {
        // Builds a new list on each read, one entry per service: zesdt.sys, zesds.sys, zesocc.sys
        // and zesdisk.sys.
        var list = new List<string>();
        foreach (var serviceName in ServiceNames)
          list.Add(serviceName + ".sys");
        return list;
      }
    }

    public int GroupTag
    {
      get
      {
        return 0x00000302;
      }
    }
    #endregion Properties

    #region IDisposable Members

    public void Dispose()
    {
      // SuppressFinalize stops the finalizer from running Dispose(false) again once everything has
      // been released here.
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    #endregion IDisposable Members

    #region Device Open/Close

    /// <summary>
    /// Opens the device
    /// </summary>
    public void Open()
    {
      // InUse only records a successful open; it never goes back to false, even after Close.
      if (m_driver.Open(m_deviceName) == true)
      {
        InUse = true;
      }
    }

    public void Close()
    {
      // Every request method already closes the device in its finally block, so this only matters
      // for a handle opened through Open directly.
      m_driver.Close();
    }


    private void StartIOCtl(string curIOCtl)
    {
      // The null check on Service.Log lets requests run before logging has been set up.
      if (Service.Log != null)
        Service.Log.Write(DALTALIX.Log.LogSeverity.Detailed, DALTALIX.Log.LogCat.STDT, "Starting: {0} - {1}", curIOCtl, m_description);
      m_driver.StartIOCtl(curIOCtl);
    }

    private void CompleteIOCtl()
    {
      if (Service.Log != null)
        Service.Log.Write(DALTALIX.Log.LogSeverity.Detailed, DALTALIX.Log.LogCat.STDT, "Complete: {0} : {1}", m_driver.CurIOCtl, m_description);
      m_driver.CompleteIOCtl();
    }

    private void Auth(object ioctl, Type ioctlType, ref AUTHENTICATION auth)
    {
      // The GUID is the signing key, so without it no request can be authenticated.
      if (string.IsNullOrEmpty(m_szGuid))
      {
        throw new SESException("SESDriver: Driver guid is missing", 6);
      }

      // Size of the part of the structure after its leading AUTHENTICATION block. Example: a
      // 72-byte request with a 40-byte AUTHENTICATION gives 32, so the bytes at offsets 40 to 71
      // are copied out and signed.
      int headerSize = Marshal.SizeOf(ioctlType) - Marshal.SizeOf(typeof(AUTHENTICATION));
      byte[] buffer = new byte[headerSize];

      // Marshals the whole structure and copies the tail after the AUTHENTICATION block into
      // buffer. Callers pass their structure's own Authentication field as auth. The result is
      // therefore only valid if every other field is set before this call and the structure is
      // marshaled to the device after it.
      Conversion.UnManagedToBytes(ioctl
          , ioctlType
          , Marshal.SizeOf(typeof(AUTHENTICATION))
          , Marshal.SizeOf(ioctlType) - Marshal.SizeOf(typeof(AUTHENTICATION))
          , buffer);

      Driver.Auth(m_szGuid, buffer, 0, headerSize, Driver.SUGGESTED_WAIT_TIME, ref auth);
    }

    /// <summary>
    /// Variant for requests assembled in unmanaged memory with trailing entries. The caller chooses
    /// what is signed, normally everything after the AUTHENTICATION block, so the entries are
    /// covered too.
    /// </summary>
    private void AuthBuffer(byte[] buffer, int offset, int length, ref AUTHENTICATION auth)
    {
      if (string.IsNullOrEmpty(m_szGuid))
      {
        throw new SESException("SESDriver: Driver guid is missing", 6);
      }

      Driver.Auth(m_szGuid, buffer, offset, length, Driver.SUGGESTED_WAIT_TIME, ref auth);
    }
    
    /// <summary>
    /// Are we in driver mode?
    /// </summary>
    public bool IsRunning
    {
      get
      {
        // Probes with a full GetVersion round trip. Any SESException, such as a missing GUID or a
        // failing request, counts as not running, while other exception types reach the caller.
        try
        {
          DRIVER_VERSIONS version;
          this.GetVersion(out version);
        }
        catch (SESException e)
        {
          e.ToString();
          return false;
        }

        return true;
      }
    }

    /// <summary>
    /// Gets Driver Version
    /// </summary>
    public void GetVersion(out DRIVER_VERSIONS version)
    {
      // Most requests below follow the same steps: log the start, build and sign the input,
      // allocate unmanaged buffers, call Control, check the status and reply size, unmarshal, and
      // in finally free the buffers, close the device and log completion.
      StartIOCtl("GetVersion");

      var inIoctl = new DALTALIX.DriverIO.SES.IOCTL.INPUT_GET_VERSION();

      int inSize = Marshal.SizeOf(inIoctl);
      int outSize = Marshal.SizeOf(typeof(DRIVER_VERSIONS));

      // Set before anything can throw, so the out value is null on every failure path.
      version = null;

      // Signed before marshaling, so the filled Authentication field is carried into the unmanaged
      // buffer.
      Auth(inIoctl, inIoctl.GetType(), ref inIoctl.Authentication);

      IntPtr inBuffer = IntPtr.Zero;
      IntPtr outBuffer = IntPtr.Zero;
      try
      {
        inBuffer = Marshal.AllocHGlobal(inSize);
        Marshal.StructureToPtr(inIoctl, inBuffer, false);

        outBuffer = Marshal.AllocHGlobal(outSize);
        int bytesReturned = 0;

        int status = Control(IOCTL.GET_VERSION, inBuffer, inSize, outBuffer, outSize, ref bytesReturned);
        if (status != DALTALIX.Native.Win32.kernel.ERROR_SUCCESS)
        {
          throw new SESException("GetVersion.DeviceIOControl", status);
        }

        // The reply must fill DRIVER_VERSIONS exactly; a shorter or longer reply throws even when
        // the status is success.
        if (bytesReturned != outSize)
          throw new SESException("GetVersion.DeviceIOControl", string.Format("return size mismatch: {0} - {1}", outSize, bytesReturned));


        version = (DRIVER_VERSIONS)Marshal.PtrToStructure(outBuffer, typeof(DRIVER_VERSIONS));

      }
      finally
      {
        if (inBuffer != IntPtr.Zero)
          Marshal.FreeHGlobal(inBuffer);
        if (outBuffer != IntPtr.Zero)
          Marshal.FreeHGlobal(outBuffer);
        // Closed on every path, exceptions included, so the next request reopens the device
        // through Control.
        m_driver.Close();
        CompleteIOCtl();
      }
    }

    /// <summary>
    /// Reads the crypto amount diagnostics
    /// </summary>
    public void CryptoAmount(bool bReset, out DIAG_CRYPTO_AMOUNT amount)
    {
      StartIOCtl("CryptoAmount");

      var inIoctl = new IOCTL.INPUT_DIAGS();
      IOCTL.OUTPUT_DIAGS outIoctl = null;
      int inSize = Marshal.SizeOf(inIoctl);
      int headerSize = Marshal.SizeOf(typeof(IOCTL.OUTPUT_DIAGS));
      // Output room for the OUTPUT_DIAGS header plus one counter block, as reported by
      // MaxBufferSize(1).
      int outSize = IOCTL.OUTPUT_DIAGS.MaxBufferSize(1);     // One crypto amount

      amount = null;
      inIoctl.DiagType = (uint)1;  // CRYPTO_AMOUNT
      // Convert.ToByte turns true into 1 and false into 0 for the driver's byte field.
      inIoctl.ResetCounters = Convert.ToByte(bReset);

      Auth(inIoctl, inIoctl.GetType(), ref inIoctl.Authentication);

      IntPtr inBuffer = IntPtr.Zero;
      IntPtr outBuffer = IntPtr.Zero;

      try
      {
        inBuffer = Marshal.AllocHGlobal(inSize);
        Marshal.StructureToPtr(inIoctl, inBuffer, false);

        outBuffer = Marshal.AllocHGlobal(outSize);
        int bytesReturned = 0;

        int status = Control(IOCTL.DIAGNOSTICS, inBuffer, inSize, outBuffer, outSize, ref bytesReturned);
        if (status != DALTALIX.Native.Win32.kernel.ERROR_SUCCESS)
        {
          throw new SESException("CryptoAmount.DeviceIOControl", status);
        }

        // A reply of outSize bytes or more is rejected, so only replies shorter than the allocated
        // buffer get past this check.
        if (bytesReturned >= outSize)
          throw new SESException("CryptoAmount.DeviceIOControl", string.Format("return size mismatch: {0} - {1}", outSize, bytesReturned));

        outIoctl = (IOCTL.OUTPUT_DIAGS)Marshal.PtrToStructure(outBuffer, typeof(IOCTL.OUTPUT_DIAGS));

        // Apart from its size, the reply header must report that no further bytes are required and
        // must echo diag type 1.
        if (outIoctl.iBytesRequired != 0 || outIoctl.DiagType != (uint)1)
        {  // CRYPTO_AMOUNT = 1
          throw new SESException("CryptoAmount.DeviceIOControl", "BytesRequired != 0 || outIoctl.DiagType != 1");
        }

        int dataSize = Marshal.SizeOf(typeof(DIAG_CRYPTO_AMOUNT));
        byte[] data = new byte[dataSize];

        // The counters follow the header, so exactly one DIAG_CRYPTO_AMOUNT is copied starting at
        // offset headerSize, bounded by bytesReturned.
        Conversion.IntPtrToBytes(outBuffer, bytesReturned, headerSize, dataSize, data);
        amount = (DIAG_CRYPTO_AMOUNT)Conversion.RawDataToObject(data, typeof(DIAG_CRYPTO_AMOUNT));

      }
      finally
      {
        if (inBuffer != IntPtr.Zero)
          Marshal.FreeHGlobal(inBuffer);
        if (outBuffer != IntPtr.Zero)
          Marshal.FreeHGlobal(outBuffer);
        m_driver.Close();
        CompleteIOCtl();
      }

    }

    /// <summary>
    /// Gets the volumes the driver is attached to
    /// </summary>
    public void AttachedVolumes(out VolumeInfo[] volumeInfo)
    {
      StartIOCtl("AttachedVolumes");

      var inIoctl = new IOCTL.INPUT_ATTACHMENTS();
      IOCTL.OUTPUT_ATTACHMENTS outIoctl = null;
      int inSize = Marshal.SizeOf(inIoctl);
      int headerSize = Marshal.SizeOf(typeof(IOCTL.OUTPUT_ATTACHMENTS));
      int dataSize = Marshal.SizeOf(typeof(VolumeInfo));

      // First guess at how many VolumeInfo entries to ask for; the retry below raises it.
      uint maxStructuresToReturn = 10;
      bool gotResults = false;
      volumeInfo = null;

      IntPtr inBuffer = IntPtr.Zero;
      IntPtr outBuffer = IntPtr.Zero;

      try
      {
        while (!gotResults)
        {

          // Buffers from the previous pass are freed before new ones of the new size are
          // allocated, so retries do not leak them; the finally block only frees the last pair.
          if (inBuffer != IntPtr.Zero)
          {
            Marshal.FreeHGlobal(inBuffer);
            inBuffer = IntPtr.Zero;
          }

          if (outBuffer != IntPtr.Zero)
          {
            Marshal.FreeHGlobal(outBuffer);
            outBuffer = IntPtr.Zero;
          }

          int outSize = IOCTL.OUTPUT_ATTACHMENTS.ReturnSize(maxStructuresToReturn);

          inIoctl.MaxStructuresToReturn = maxStructuresToReturn;
          // Signed again on every pass, because MaxStructuresToReturn has changed and is part of
          // the signed bytes.
          Auth(inIoctl, inIoctl.GetType(), ref inIoctl.Authentication);

          inBuffer = Marshal.AllocHGlobal(inSize);
          Marshal.StructureToPtr(inIoctl, inBuffer, false);

          outBuffer = Marshal.AllocHGlobal(outSize);
          int bytesReturned = 0;

          int status = Control(IOCTL.ATTACHED_VOLUMES, inBuffer, inSize, outBuffer, outSize, ref bytesReturned);
          if (status != DALTALIX.Native.Win32.kernel.ERROR_SUCCESS)
          {
            throw new SESException("AttachedVolumes.DeviceIOControl", status);
          }

          // The header has to be complete before its counts can be read.
          if (bytesReturned < headerSize)
            throw new SESException("AttachedVolumes.DeviceIOControl", string.Format("return size less than headerSize: {0}", bytesReturned));

          outIoctl = (IOCTL.OUTPUT_ATTACHMENTS)Marshal.PtrToStructure(outBuffer, typeof(IOCTL.OUTPUT_ATTACHMENTS));

          // The driver has more volumes than the reply included, so the request is repeated, sized
          // for the driver's count plus 2. Example: a reply saying 10 included out of 14 makes the
          // next pass ask for 16.
          if (outIoctl.StructuresIncluded < outIoctl.MaxStructures)
          {
            maxStructuresToReturn = outIoctl.MaxStructures + 2;
            continue;
          }
          else if (outIoctl.MaxStructures == 0)
          {
            // No attached volumes: the out value stays null rather than becoming an empty array,
            // and gotResults ends the loop.
            gotResults = true;
            volumeInfo = null;
            continue;
          }
          else // success
          {
            // Entries start right after the header and are copied one VolumeInfo at a time, each
            // copy bounded by bytesReturned.
            int offset = headerSize;
            volumeInfo = new VolumeInfo[outIoctl.StructuresIncluded];
            byte[] data = new byte[dataSize];

            for (int j = 0; j < outIoctl.StructuresIncluded; j++)
            {
              Conversion.IntPtrToBytes(outBuffer, bytesReturned, offset, dataSize, data);
              volumeInfo[j] = (VolumeInfo)Conversion.RawDataToObject(data, typeof(VolumeInfo));
              offset += dataSize;
            }

            gotResults = true;
          }
        }
      }
      finally
      {
        if (inBuffer != IntPtr.Zero)
          Marshal.FreeHGlobal(inBuffer);
        if (outBuffer != IntPtr.Zero)
          Marshal.FreeHGlobal(outBuffer);
        m_driver.Close();
        CompleteIOCtl();
      }

    }

    /// <summary>
    /// Gets the directories in a policy
    /// </summary>
    public void DirectoriesInPolicy2(Guid policyGuid, out DirectoryPolicyInfo2[] directoryInfo)
    {
      //
      // A placeholder directory entry is sent because the driver requires one.
      //
      directoryInfo = null;
      var directory = new DirectoryPolicyInfo2[] { new DirectoryPolicyInfo2() };
      // The length field matches the five characters of the placeholder name.
      directory[0].DirectoryName = "dummy";
      directory[0].DirectoryNameLen = 5;

      // Raised by 10 each time the driver answers ERROR_MORE_DATA, so successive passes ask for
      // 10, 20, 30 and so on until the list fits.
      uint maxStructuresToReturn = 10;

      // data size required is a fudge factor on return size
      while (true)
      {
        // The request structure and both buffers are rebuilt on every pass, so a retry starts from
        // a fresh input and a newly zeroed output buffer.
        var inIoctl = new IOCTL.INPUT_DIRECTORIES_IN_POLICY2();
        IOCTL.OUTPUT_DIRECTORIES_IN_POLICY2 outIoctl = null;

        // Sized for the header plus the single placeholder entry.
        int inSize = IOCTL.INPUT_DIRECTORIES_IN_POLICY2.RequestSize((uint)directory.Length);
        int outSize = IOCTL.OUTPUT_DIRECTORIES_IN_POLICY2.ReturnSize(maxStructuresToReturn);
        int authenticationHeaderSize = Marshal.SizeOf(typeof(AUTHENTICATION));

        using (var inBuffer = new UnmanagedMemory(inSize))
        {
          var inBytes = new byte[inSize];

          using (var outBuffer = new UnmanagedMemory(outSize))
          {

            outBuffer.ZeroMemory();

            StartIOCtl("DirectoriesInPolicy2");
            try
            {
              // The magic number is a fixed value written into every pass. ControlCode 2 is used
              // by this listing request, while AddDirectoryToPolicy2 uses 1 and
              // ClearDirectoriesInPolicy2 uses 4. PolicyGuid is sent as Guid.Empty, and
              // EntriesInBuffer carries how many entries the output can hold.
              inIoctl.MagicNumber = 0xc33a7f80;
              inIoctl.ControlCode = 2;
              inIoctl.PolicyGuid = Guid.Empty;
              inIoctl.EntriesInBuffer = maxStructuresToReturn;

              inBuffer.CopyObject(inIoctl, 0);
              int inIoctlOffset = Marshal.SizeOf(inIoctl);

              // On 32-bit the entries start 4 bytes before the managed size of the header.
              // Example: a 48-byte header places the first entry at offset 48 on 64-bit and at 44
              // on 32-bit.
              if (OS.Is32Bit)
                inIoctlOffset -= 4;

              int directorySize = Marshal.SizeOf(typeof(DirectoryPolicyInfo2));

              for (int i = 0; i < directory.Length; i++)
              {
                inBuffer.CopyObject(directory[i], inIoctlOffset + directorySize * i);
              }

              // The whole assembled request, header and entries, is copied to managed bytes so the
              // signature also covers the entries.
              inBuffer.CopyToBuffer(inBytes);

              AuthBuffer(inBytes, authenticationHeaderSize, inBytes.Length - authenticationHeaderSize, ref inIoctl.Authentication);

              // Writes the header again now that Authentication is filled in. Passing
              // inIoctlOffset keeps this write within the header area, so the first entry at that
              // offset stays as written.
              inBuffer.CopyObject(inIoctl, 0, inIoctlOffset, 0);


              int bytesReturned = 0;

              int status = Control(IOCTL.DIRECTORIES_IN_POLICY2, inBuffer.Buffer, inBuffer.Size, outBuffer.Buffer, outBuffer.Size, ref bytesReturned);
              if (status != DALTALIX.Native.Win32.kernel.ERROR_SUCCESS)
              {
                // Too many directories for the output buffer. continue leaves both using blocks,
                // which disposes the buffers, and runs the finally block, which closes the device,
                // before the larger retry.
                if (status == 234) // ERROR_MORE_DATA
                {
                  maxStructuresToReturn += 10;
                  continue;
                }
                else
                  throw new SESException("DirectoriesInPolicy.DeviceIOControl", status);
              }

              // A short reply is only logged; parsing still goes ahead and relies on
              // EntriesInBuffer from the reply.
              if (bytesReturned < inIoctlOffset)
              {
                Service.Log.Write(DALTALIX.Log.LogSeverity.Informational, DALTALIX.Log.LogCat.STDT, "No dirs in policy");
              }

              outIoctl = (IOCTL.OUTPUT_DIRECTORIES_IN_POLICY2)Marshal.PtrToStructure(outBuffer.Buffer, typeof(IOCTL.OUTPUT_DIRECTORIES_IN_POLICY2));

              int offset = 8; // byteswritten + MaxStructures
              int dataSize = Marshal.SizeOf(typeof(DirectoryPolicyInfo2));
              // The array length comes from the reply's EntriesInBuffer, so a count of 0 gives an
              // empty array rather than null.
              directoryInfo = new DirectoryPolicyInfo2[outIoctl.EntriesInBuffer];
              byte[] data = new byte[dataSize];

              for (int j = 0; j < outIoctl.EntriesInBuffer; j++)
              {
                Conversion.IntPtrToBytes(outBuffer.Buffer, bytesReturned, offset, dataSize, data);
                directoryInfo[j] = (DirectoryPolicyInfo2)Conversion.RawDataToObject(data, typeof(DirectoryPolicyInfo2));
                offset += dataSize;
              }
              // Leaves the retry loop after one successful parse.
              break;

            }
            finally
            {
              m_driver.Close();
              CompleteIOCtl();
            }
          }
        }
      }
    }

    /// <summary>
    /// Sends the decrypt tool request
    /// </summary>
    public void DecryptTool()
    {
      StartIOCtl("DecryptTool");

      var inIoctl = new IOCTL.INPUT_DECRYPT_TOOL();
      int inSize = Marshal.SizeOf(inIoctl);
      // AllowedWriterPID is sent as 0. There is no output buffer, so only the returned status is
      // checked.
      inIoctl.AllowedWriterPID = 0;

      Auth(inIoctl, inIoctl.GetType(), ref inIoctl.Authentication);

      IntPtr inBuffer = IntPtr.Zero;

      try
      {

        inBuffer = Marshal.AllocHGlobal(inSize);
        Marshal.StructureToPtr(inIoctl, inBuffer, false);

        int bytesReturned = 0;

        int status = Control(IOCTL.DECRYPT_TOOL, inBuffer, inSize, IntPtr.Zero, 0, ref bytesReturned);
        if (status != DALTALIX.Native.Win32.kernel.ERROR_SUCCESS)
        {
          throw new SESException("RemovableMedia.DecryptTool", status);
        }

      }
      finally
      {
        if (inBuffer != IntPtr.Zero)
          Marshal.FreeHGlobal(inBuffer);
        m_driver.Close();
        CompleteIOCtl();
      }

    }

    /// <summary>
    /// Sets the removable media policy
    /// </summary>
    /// <param name="bEncrypt"></param>
    /// <param name="policyGuid"></param>
    public void RemovableMedia(bool bEncrypt, Guid policyGuid)
    {

      StartIOCtl("RemovableMedia");

      var inIoctl = new DALTALIX.DriverIO.SES.IOCTL.INPUT_REMOVABLE_MEDIA2();
      int inSize = Marshal.SizeOf(inIoctl);
      // Converts the bool to 1 or 0 for the driver's uint field.
      inIoctl.EncryptRemovable = (bEncrypt == true) ? (uint)1 : (uint)0;
      inIoctl.PolicyGuid = policyGuid;
      inIoctl.VolumeInitialState = (uint)1; // Encrypt ON, NOT user selectable
      inIoctl.AlwaysCompleteRSDLookupEarly = 1;

      Auth(inIoctl, inIoctl.GetType(), ref inIoctl.Authentication);

      IntPtr inBuffer = IntPtr.Zero;

      try
      {

        inBuffer = Marshal.AllocHGlobal(inSize);
        Marshal.StructureToPtr(inIoctl, inBuffer, false);

        int bytesReturned = 0;

        int status = Control(IOCTL.REMOVABLE_MEDIA_POLICY2, inBuffer, inSize, IntPtr.Zero, 0, ref bytesReturned);
        if (status != DALTALIX.Native.Win32.kernel.ERROR_SUCCESS)
        {
          throw new SESException("RemovableMedia.DeviceIOControl", status);
        }


      }
      finally
      {
        if (inBuffer != IntPtr.Zero)
          Marshal.FreeHGlobal(inBuffer);
        m_driver.Close();
        CompleteIOCtl();
      }

    }

    /// <summary>
    /// Notifies the driver of a policy change
    /// </summary>
    /// <param name="policyGuid"></param>
    public void PolicyChange(Guid policyGuid)
    {
      StartIOCtl("Policy Change");

      var inIoctl = new DALTALIX.DriverIO.SES.IOCTL.INPUT_POLICY_CHANGE();
      int inSize = Marshal.SizeOf(inIoctl);
      // Only the policy GUID is sent; the request has no output buffer.
      inIoctl.PolicyGuid = policyGuid;

      Auth(inIoctl, inIoctl.GetType(), ref inIoctl.Authentication);

      IntPtr inBuffer = IntPtr.Zero;

      try
      {

        inBuffer = Marshal.AllocHGlobal(inSize);
        Marshal.StructureToPtr(inIoctl, inBuffer, false);

        int bytesReturned = 0;

        int status = Control(IOCTL.POLICY_OR_PASSWORD_CHANGE, inBuffer, inSize, IntPtr.Zero, 0, ref bytesReturned);
        if (status != DALTALIX.Native.Win32.kernel.ERROR_SUCCESS)
        {
          throw new SESException("PolicyChange.DeviceIOControl", status);
        }


      }
      finally
      {
        if (inBuffer != IntPtr.Zero)
          Marshal.FreeHGlobal(inBuffer);
        m_driver.Close();
        CompleteIOCtl();
      }

    }

    /// <summary>
    /// Adds directories to a policy
    /// </summary>
    /// <param name="policyGuid"></param>
    /// <param name="directory"></param>
    public void AddDirectoryToPolicy2(Guid policyGuid, DirectoryPolicyInfo2[] directory)
    {

      StartIOCtl("AddDirectoryToPolicy2");

      var inIoctl = new IOCTL.INPUT_DIRECTORIES_IN_POLICY2();
      // Sized for the header plus one DirectoryPolicyInfo2 per array element. A null array throws
      // NullReferenceException here, before the device is opened.
      int inSize = IOCTL.INPUT_DIRECTORIES_IN_POLICY2.RequestSize((uint)directory.Length);
      int outSize = IOCTL.OUTPUT_DIRECTORIES_IN_POLICY2.ReturnSize(1);
      int authenticationHeaderSize = Marshal.SizeOf(typeof(AUTHENTICATION));

      using (var inBuffer = new UnmanagedMemory(inSize))
      {
        var inBytes = new byte[inSize];

        using (var outBuffer = new UnmanagedMemory(outSize))
        {

          try
          {
            // ControlCode 1 with EntriesInBuffer set to the array length; an empty array sends the
            // header alone.
            inIoctl.ControlCode = 1;
            inIoctl.PolicyGuid = policyGuid;
            inIoctl.EntriesInBuffer = (uint)directory.Length;

            inBuffer.CopyObject(inIoctl, 0);
            int inIoctlSize = Marshal.SizeOf(inIoctl);

            // The same 32-bit placement of entries as in DirectoriesInPolicy2, 4 bytes before the
            // managed header size.
            if (OS.Is32Bit)
              inIoctlSize -= 4;

            int directorySize = Marshal.SizeOf(typeof(DirectoryPolicyInfo2));

            for (int i = 0; i < directory.Length; i++)
            {
              inBuffer.CopyObject(directory[i], inIoctlSize + directorySize * i);
            }

            inBuffer.CopyToBuffer(inBytes);

            // Signs the header tail and every entry, then writes the header back so the signature
            // reaches the driver without overwriting the entries.
            AuthBuffer(inBytes, authenticationHeaderSize, inBytes.Length - authenticationHeaderSize, ref inIoctl.Authentication);

            inBuffer.CopyObject(inIoctl, 0, inIoctlSize, 0);


            int bytesReturned = 0;

            int status = Control(IOCTL.DIRECTORIES_IN_POLICY2, inBuffer.Buffer, inBuffer.Size, outBuffer.Buffer, outBuffer.Size, ref bytesReturned);
            if (status != DALTALIX.Native.Win32.kernel.ERROR_SUCCESS)
            {
              throw new SESException("AddDirectoryToPolicy2.DeviceIOControl", status);
            }

            // The reply must be at least as large as ReturnSize(1), otherwise the call throws.
            if (bytesReturned < outSize)
              throw new SESException("AddDirectoryToPolicy2.DeviceIOControl", string.Format("return size less than headerSize: {0}", bytesReturned));

            var outIoctl = (IOCTL.OUTPUT_DIRECTORIES_IN_POLICY2)Marshal.PtrToStructure(outBuffer.Buffer, typeof(IOCTL.OUTPUT_DIRECTORIES_IN_POLICY2));
          }
          finally
          {
            m_driver.Close();
            CompleteIOCtl();
          }
        }
      }
    }

    /// <summary>
    /// Clears the directories in a policy
    /// </summary>
    /// <param name="policyGuid"></param>
    public void ClearDirectoriesInPolicy2(Guid policyGuid)
    {
      StartIOCtl("ClearDirectoriesInPolicy");

      var inIoctl = new IOCTL.INPUT_DIRECTORIES_IN_POLICY2();
      // The buffer is sized for one entry although EntriesInBuffer is 0. The bytes after the
      // header are not written by this method but are still part of what gets signed.
      int inSize = IOCTL.INPUT_DIRECTORIES_IN_POLICY2.RequestSize(1);
      int outSize = IOCTL.OUTPUT_DIRECTORIES_IN_POLICY2.ReturnSize(1);
      int authenticationHeaderSize = Marshal.SizeOf(typeof(AUTHENTICATION));

      using (var inBuffer = new UnmanagedMemory(inSize))
      {
        var inBytes = new byte[inSize];

        using (var outBuffer = new UnmanagedMemory(outSize))
        {

          try
          {
            // ControlCode 4 with zero entries is the clearing form of the shared directory
            // request.
            inIoctl.ControlCode = 4;
            inIoctl.PolicyGuid = policyGuid;
            inIoctl.EntriesInBuffer = 0;

            inBuffer.CopyObject(inIoctl, 0);
            int inIoctlSize = Marshal.SizeOf(inIoctl);

            inBuffer.CopyToBuffer(inBytes);

            AuthBuffer(inBytes, authenticationHeaderSize, inBytes.Length - authenticationHeaderSize, ref inIoctl.Authentication);

            // No entries follow the header here, so the full header is written back, without the
            // 32-bit shortening used when entries come after it.
            inBuffer.CopyObject(inIoctl, 0);


            int bytesReturned = 0;

            int status = Control(IOCTL.DIRECTORIES_IN_POLICY2, inBuffer.Buffer, inBuffer.Size, outBuffer.Buffer, outBuffer.Size, ref bytesReturned);
            if (status != DALTALIX.Native.Win32.kernel.ERROR_SUCCESS)
            {
              throw new SESException("ClearDirectoriesInPolicy.DeviceIOControl", status);
            }

            // The reply must be at least ReturnSize(1) bytes even though nothing is read from it.
            if (bytesReturned < outSize)
              throw new SESException("ClearDirectoriesInPolicy.DeviceIOControl", string.Format("return size less than headerSize: {0}", bytesReturned));
          }
          finally
          {
            m_driver.Close();
            CompleteIOCtl();
          }
        }
      }
    }

    /// <summary>
    /// Gets the device type of a volume
    /// </summary>
    /// <param name="volName"></param>
    /// <returns></returns>
    public int GetVolumeDeviceType(string volName)
    {
      StartIOCtl("GetVolumeDeviceType");
      // The volume name is placed into the input structure by its constructor.
      var inIoctl = new DALTALIX.DriverIO.SES.IOCTL.INPUT_GET_VOLUME_DEVICE_TYPE(volName);
      int inSize = Marshal.SizeOf(inIoctl);
      // The driver answers with one 32-bit value.
      int outSize = Marshal.SizeOf(typeof(uint)); // unsigned output status

      Auth(inIoctl, inIoctl.GetType(), ref inIoctl.Authentication);

      IntPtr inBuffer = IntPtr.Zero;
      IntPtr outBuffer = IntPtr.Zero;
      int status = 0;

      try
      {
        inBuffer = Marshal.AllocHGlobal(inSize);
        Marshal.StructureToPtr(inIoctl, inBuffer, false);

        outBuffer = Marshal.AllocHGlobal(outSize);
        int bytesReturned = 0;


        // A failing request does not throw. The method then returns 0, which cannot be told apart
        // from a driver answer of 0.
        if (Control(IOCTL.GET_VOLUME_DEVICE_TYPE, inBuffer, inSize, outBuffer, outSize, ref bytesReturned) == DALTALIX.Native.Win32.kernel.ERROR_SUCCESS)
        {
          status = Marshal.ReadInt32(outBuffer);
        }


      }
      finally
      {

        if (inBuffer != IntPtr.Zero)
          Marshal.FreeHGlobal(inBuffer);
        if (outBuffer != IntPtr.Zero)
          Marshal.FreeHGlobal(outBuffer);
        m_driver.Close();
        CompleteIOCtl();
      }

      return (status);

    }


    /// <summary>
    /// Sends an email program path to the driver
    /// </summary>
    /// <param name="functionType"></param>
    /// <param name="path"></param>
    public int EmailProgramInPolicy(uint functionType, string path)
    {

      Service.Log.Write(DALTALIX.Log.LogSeverity.Detailed, DALTALIX.Log.LogCat.RSD, "Entering EmailProgramInPolicy");

      StartIOCtl("EmailProgramInPolicy");
      
      var inIoctl = new IOCTL.INPUT_EMAIL_PROGRAM_INFO();
      var outIoctl = new IOCTL.OUTPUT_EMAIL_PROGRAM_INFO();
      int inSize = Marshal.SizeOf(inIoctl);
      int outSize = Marshal.SizeOf(outIoctl);

      IntPtr inBuffer = IntPtr.Zero;
      IntPtr outBuffer = IntPtr.Zero;

      inIoctl.Function = functionType;
      // Exactly one entry is asked for.
      inIoctl.NumberOfEntriesToReturn = 1;


      // Copies each character of path into PathExeName by index. A path longer than that array
      // throws IndexOutOfRangeException, and a null path throws NullReferenceException, both
      // before signing.
      char[] array = path.ToCharArray();
      int z = 0;
      foreach (char c in array)
      {
        inIoctl.PathExeName[z] = c;
        z++;
      }


      int bytesReturned = 0;

      // Signed only after the path is copied, so the signature covers it.
      Auth(inIoctl, inIoctl.GetType(), ref inIoctl.Authentication);
      try
      {
        inBuffer = Marshal.AllocHGlobal(inSize);
        Marshal.StructureToPtr(inIoctl, inBuffer, false);

        outBuffer = Marshal.AllocHGlobal(outSize);

        int status = Control(IOCTL.EMAIL_PROGRAM_PATH, inBuffer, inSize, outBuffer, outSize, ref bytesReturned);
        if (status != DALTALIX.Native.Win32.kernel.ERROR_SUCCESS)
        {
          throw new SESException("EmailProgramInPolicy.DeviceIOControl", status);
        }
      }
      finally
      {
        // FreeHGlobal accepts IntPtr.Zero, so these calls do no harm when an allocation never
        // happened.
        Marshal.FreeHGlobal(inBuffer);
        inBuffer = IntPtr.Zero;
        Marshal.FreeHGlobal(outBuffer);
        outBuffer = IntPtr.Zero;
        m_driver.Close();
        CompleteIOCtl();
      }
      // Always 0 on return; failures arrive as SESException instead.
      return (0);
    }

    /// <summary>
    /// Sets the decryption time out
    /// </summary>
    public void SetDecryptionTimeOut(uint minutesToAllow)
    {
      StartIOCtl("SetDecryptionTimeOut");

      var inIoctl = new IOCTL.INPUT_TIMEOUT();
      int inSize = Marshal.SizeOf(inIoctl);

      int authenticationHeaderSize = Marshal.SizeOf(typeof(AUTHENTICATION));

      using (var inBuffer = new UnmanagedMemory(inSize))
      {
        var inBytes = new byte[inSize];

        try
        {
          // The timeout is the only payload field besides Authentication.
          inIoctl.MinutesToAllowDecryption = minutesToAllow;

          inBuffer.CopyObject(inIoctl, 0);

          inBuffer.CopyToBuffer(inBytes);

          // Signed over the marshaled bytes, then the structure is written again so the filled
          // Authentication reaches the driver.
          AuthBuffer(inBytes, authenticationHeaderSize, inBytes.Length - authenticationHeaderSize, ref inIoctl.Authentication);

          inBuffer.CopyObject(inIoctl, 0);

          int bytesReturned = 0;

          int status = Control(IOCTL.TIMEOUT, inBuffer.Buffer, inBuffer.Size, IntPtr.Zero, 0, ref bytesReturned);
          if (status != DALTALIX.Native.Win32.kernel.ERROR_SUCCESS)
          {
            throw new SESException("SetDecryptionTimeout.DeviceIOControl", status);
          }

        }
        finally
        {
          m_driver.Close();
          CompleteIOCtl();
        }
      }
    }

    /// <summary>
    /// Registers or reclaims the user space buffer
    /// </summary>
    /// <param name="memory"></param>
    /// <param name="bReclaim"></param>
    private void UserBufferIOCTL(UnmanagedMemory memory, bool bReclaim)
    {
      StartIOCtl("UserBufferIOCTL");

      var inIoctl = new IOCTL.INPUT_USER_SPACE_BUFFER();
      int inSize = Marshal.SizeOf(inIoctl);

      int authenticationHeaderSize = Marshal.SizeOf(typeof(AUTHENTICATION));

      using (var inBuffer = new UnmanagedMemory(inSize))
      {
        var inBytes = new byte[inSize];

        try
        {
          // Reclaim is 1 when bReclaim is true, as ClearUserBuffer passes, and 0 for the
          // registration sent by SetUserBuffer.
          inIoctl.Reclaim = Convert.ToByte(bReclaim);
          inIoctl.SizeofUserSpaceBuffer = (uint)memory.Size;
          // The buffer's address is sent as a 64-bit integer whatever the process bitness,
          // together with its size.
          inIoctl.UserSpaceBufferAddress = ((IntPtr)memory.Buffer).ToInt64();

          inBuffer.CopyObject(inIoctl, 0);

          inBuffer.CopyToBuffer(inBytes);

          AuthBuffer(inBytes, authenticationHeaderSize, inBytes.Length - authenticationHeaderSize, ref inIoctl.Authentication);

          inBuffer.CopyObject(inIoctl, 0);

          int bytesReturned = 0;

          int status = Control(IOCTL.USER_SPACE_BUFFER, inBuffer.Buffer, inBuffer.Size, IntPtr.Zero, 0, ref bytesReturned);
          if (status != DALTALIX.Native.Win32.kernel.ERROR_SUCCESS)
          {
            throw new SESException("UserBufferIOCTL.DeviceIOControl", status);
          }

        }
        finally
        {
          m_driver.Close();
          CompleteIOCtl();
        }
      }
    }

    /// <summary>
    /// Returns the one shared buffer whatever pointer the event reports, so every encrypt and
    /// decrypt event works in m_sharedMemory; the result is null if SetUserBuffer has not run.
    /// </summary>
    private UnmanagedMemory FindBuffer(UInt64 bufferPtr)
    {
      return m_sharedMemory;
    }

    /// <summary>
    /// Allocates the shared user buffer and hands it to the driver
    /// </summary>
    public void SetUserBuffer()
    {
      // Allocated before the registration request, so the driver receives the address of a live
      // 65536-byte buffer.
      m_sharedMemory = new UnmanagedMemory(MEMORY_BUFFER_SIZE);
      UserBufferIOCTL(m_sharedMemory, false);
    }

    /// <summary>
    /// Reclaims the shared user buffer from the driver
    /// </summary>
    public void ClearUserBuffer()
    {
      try
      {
        // The field is cleared only after the driver accepts the reclaim. If the request throws,
        // the error is logged at Detailed level and swallowed, and the buffer stays referenced.
        UserBufferIOCTL(m_sharedMemory, true);
        m_sharedMemory.Dispose();
        m_sharedMemory = null;
      }
      catch
      {
        if (Service.Log != null)
          Service.Log.Write(DALTALIX.Log.LogSeverity.Detailed, DALTALIX.Log.LogCat.STDT, "Catch error in SESDriver - ClearUserBuffer(), non-fatal - called during SES process shutdown or disposing");
      }
    }

    /// <summary>
    /// Acknowledges a driver request
    /// </summary>
    /// <param name="DriverContext"></param>
    public void Ack(Int64 DriverContext)
    {

      StartIOCtl("Ack");

      var inIoctl = new IOCTL.INPUT_STDT_ACK();
      int inSize = Marshal.SizeOf(inIoctl);

      int authenticationHeaderSize = Marshal.SizeOf(typeof(AUTHENTICATION));

      using (var inBuffer = new UnmanagedMemory(inSize))
      {
        var inBytes = new byte[inSize];

        try
        {
          // The context value from the event being acknowledged; it is the only payload besides
          // Authentication.
          inIoctl.DriverContext = DriverContext;

          inBuffer.CopyObject(inIoctl, 0);

          inBuffer.CopyToBuffer(inBytes);

          AuthBuffer(inBytes, authenticationHeaderSize, inBytes.Length - authenticationHeaderSize, ref inIoctl.Authentication);

          inBuffer.CopyObject(inIoctl, 0);

          int bytesReturned = 0;

          int status = Control(IOCTL.ACK, inBuffer.Buffer, inBuffer.Size, IntPtr.Zero, 0, ref bytesReturned);
          if (status != DALTALIX.Native.Win32.kernel.ERROR_SUCCESS)
          {
            throw new SESException("ACK.DeviceIOControl", status);
          }
        }
        finally
        {
          m_driver.Close();
          CompleteIOCtl();
        }
      }
    }

    public void RegisterForEvents(UInt32 eventFlags)
    {
      try
      {

        StartIOCtl("RegisterForEvents");

        // The event is created once, auto-reset and initially unsignaled, and reused on later
        // calls, so a second registration only changes the flags.
        if (m_hEvent == IntPtr.Zero)
        {
          m_hEvent = DALTALIX.Native.Win32.kernel.CreateEvent(IntPtr.Zero, false, false, null);

          if (m_hEvent == IntPtr.Zero)
          {
            // GetLastWin32Error reports the reason CreateEvent returned a null handle.
            throw new SESException("RegisterForEvents.CreateEvent",
                                   Marshal.GetLastWin32Error());
          }
        }
        var inIoctl = new IOCTL.INPUT_REGISTER_MODIFY_EVENT();
        int inSize = Marshal.SizeOf(typeof(IOCTL.INPUT_REGISTER_MODIFY_EVENT));

        inIoctl.Flags = eventFlags;
        // The handle travels as a 64-bit integer together with the event flags.
        inIoctl.hEventHandle = m_hEvent.ToInt64();

        // Authentication buffer size Do not include Authentication in verify buffer, therefore subtract
        //    Protection against invalid buffer processing
        Auth(inIoctl, typeof(IOCTL.INPUT_REGISTER_MODIFY_EVENT), ref inIoctl.Authentication);

        IntPtr inBuffer = IntPtr.Zero;

        try
        {

          inBuffer = Marshal.AllocHGlobal(inSize);
          Marshal.StructureToPtr(inIoctl, inBuffer, false);

          int bytesReturned = 0;

          int status = Control(IOCTL.REGISTER_MODIFY_EVENT, inBuffer, inSize, IntPtr.Zero, 0, ref bytesReturned);
          if (status != DALTALIX.Native.Win32.kernel.ERROR_SUCCESS)
          {
            throw new SESException("RegisterForEvents.DeviceIOControl", status);
          }

        }
        finally
        {
          if (inBuffer != IntPtr.Zero)
            Marshal.FreeHGlobal(inBuffer);
          m_driver.Close();
        }
      }
      finally
      {
        // The outer finally pairs CompleteIOCtl with StartIOCtl even when event creation fails
        // before any buffer is allocated.
        CompleteIOCtl();
      }
    }

    /// <summary>
    /// Deregisters from driver events
    /// </summary>
    public void DeRegisterForEvents()
    {
      StartIOCtl("DeRegisterForEvents");

      var inIoctl = new IOCTL.INPUT_DEREGISTER_MODIFY_EVENT();
      int inSize = Marshal.SizeOf(typeof(IOCTL.INPUT_DEREGISTER_MODIFY_EVENT));


      // Authentication buffer size Do not include Authentication in verify buffer, therefore subtract
      //    Protection against invalid buffer processing
      Auth(inIoctl, typeof(IOCTL.INPUT_DEREGISTER_MODIFY_EVENT), ref inIoctl.Authentication);

      IntPtr inBuffer = IntPtr.Zero;

      try
      {

        inBuffer = Marshal.AllocHGlobal(inSize);
        Marshal.StructureToPtr(inIoctl, inBuffer, false);

        int bytesReturned = 0;

        // The request carries only Authentication and returns no data.
        int status = Control(IOCTL.DEREGISTER_MODIFY_EVENT, inBuffer, inSize, IntPtr.Zero, 0, ref bytesReturned);
        if (status != DALTALIX.Native.Win32.kernel.ERROR_SUCCESS)
        {
          throw new SESException("DeRegisterForEvents.DeviceIOControl", status);
        }
      }
      finally
      {
        if (inBuffer != IntPtr.Zero)
          Marshal.FreeHGlobal(inBuffer);
        m_driver.Close();
        CompleteIOCtl();
      }
    }

    /// <summary>
    /// Asks the driver whether it is ready for system shutdown
    /// </summary>
    /// <returns></returns>
    public bool SystemShutdown()
    {
      StartIOCtl("SystemShutdown");

      var inIoctl = new IOCTL.INPUT_SYSTEM_SHUTDOWN();
      int inSize = Marshal.SizeOf(typeof(IOCTL.INPUT_SYSTEM_SHUTDOWN));

      var outIoctl = new IOCTL.OUTPUT_SYSTEM_SHUTDOWN();
      int outSize = Marshal.SizeOf(typeof(IOCTL.OUTPUT_SYSTEM_SHUTDOWN));

      // Authentication buffer size Do not include Authentication in verify buffer, therefore subtract
      //    Protection against invalid buffer processing
      Auth(inIoctl, typeof(IOCTL.INPUT_SYSTEM_SHUTDOWN), ref inIoctl.Authentication);


      IntPtr inBuffer = IntPtr.Zero;
      IntPtr outBuffer = IntPtr.Zero;

      bool status = false;

      try
      {

        inBuffer = Marshal.AllocHGlobal(inSize);
        Marshal.StructureToPtr(inIoctl, inBuffer, false);

        outBuffer = Marshal.AllocHGlobal(outSize);
        Marshal.StructureToPtr(inIoctl, outBuffer, false);

        int bytesReturned = 0;

        int resultStatus = Control(IOCTL.SYSTEM_SHUTDOWN, inBuffer, inSize, outBuffer, outSize, ref bytesReturned);
        if (resultStatus != DALTALIX.Native.Win32.kernel.ERROR_SUCCESS)
        {
          throw new SESException("DeRegisterForEvents.DeviceIOControl", resultStatus);
        }

        var result = (IOCTL.OUTPUT_SYSTEM_SHUTDOWN)Marshal.PtrToStructure(outBuffer, typeof(IOCTL.OUTPUT_SYSTEM_SHUTDOWN));
        // Only a ReadyForShutdown value of 1 gives true; any other value gives false.
        status = (result.ReadyForShutdown == 1);
      }
      finally
      {
        if (inBuffer != IntPtr.Zero)
          Marshal.FreeHGlobal(inBuffer);
        if (outBuffer != IntPtr.Zero)
          Marshal.FreeHGlobal(outBuffer);
        m_driver.Close();
        CompleteIOCtl();
      }
      return status;
    }

    /// <summary>
    /// The following HandleEvents routing runs until it gets a 'IOCTL_DRIVER_CLOSING' event
    /// Any event that must be dealt with should not be 'handled' within this method.  All asynchronous 
    /// events are processed as such using the method WaitForReportEvent to indicate an event is available
    /// t be reads using the below mentioned GetModifyEvent routine
    /// </summary>
    public bool GetModifyEvent(ISesEventHandler handler)
    {
      var inIoctl = new IOCTL.INPUT_EVENT_TO_USER();
      IOCTL.OUTPUT_EVENT_TO_USER outIoctl = null;
      int inSize = Marshal.SizeOf(typeof(IOCTL.INPUT_EVENT_TO_USER));

      // Starts at the driver's maximum event size and is replaced by RequiredBuffSize whenever the
      // driver asks for a resize.
      int outBufferSize = IOCTL.OUTPUT_EVENT_TO_USER.MaxModifyEventSize();

      bool continueReading;

      while (true)
      {
        // Room for the fixed OUTPUT_EVENT_TO_USER header followed by the event body.
        int outSize = outBufferSize + Marshal.SizeOf(typeof(IOCTL.OUTPUT_EVENT_TO_USER));

        var headerBytes = new byte[Marshal.SizeOf(typeof(IOCTL.OUTPUT_EVENT_TO_USER))];
        var contentBytes = new byte[outBufferSize];
        // Reset on each pass. ERROR_NOT_FOUND, DRIVER_CLOSING or a heartbeat handler returning
        // false set it to false, which ends the HandleEvents loop.
        continueReading = true;
        StartIOCtl("GetModifyEvent");

        // Authentication buffer size Do not include Authentication in verify buffer, therefore subtract
        //    Protection against invalid buffer processing
        Auth(inIoctl, typeof(IOCTL.INPUT_EVENT_TO_USER), ref inIoctl.Authentication);

        IntPtr inBuffer = IntPtr.Zero;
        IntPtr outBuffer = IntPtr.Zero;

        try
        {

          inBuffer = Marshal.AllocHGlobal(inSize);
          Marshal.StructureToPtr(inIoctl, inBuffer, false);

          int bytesReturned = 0;

          outBuffer = Marshal.AllocHGlobal(outSize);

          int status = Control(IOCTL.EVENT_TO_USER, inBuffer, inSize, outBuffer, outSize, ref bytesReturned);
          // ERROR_NOT_FOUND means no event is pending. break leaves the loop after the finally
          // block frees the buffers, and false is returned.
          if (status == 1168) // ERROR_NOT_FOUND
          {
            continueReading = false;
            break;
          }
          else if (status != DALTALIX.Native.Win32.kernel.ERROR_SUCCESS)
          {
            throw new SESException("GetModifyEvent.DeviceIOControl", status);
          }

          // The reply is split in two: the first bytes become the OUTPUT_EVENT_TO_USER header, and
          // the rest, bytesReturned minus the header size, is the body that each case unmarshals
          // into its own event type.
          Conversion.IntPtrToBytes(outBuffer, bytesReturned, 0, Marshal.SizeOf(typeof(IOCTL.OUTPUT_EVENT_TO_USER)), headerBytes);
          Conversion.IntPtrToBytes(outBuffer, bytesReturned, Marshal.SizeOf(typeof(IOCTL.OUTPUT_EVENT_TO_USER)),
              bytesReturned - Marshal.SizeOf(typeof(IOCTL.OUTPUT_EVENT_TO_USER)), contentBytes);
          outIoctl = (IOCTL.OUTPUT_EVENT_TO_USER)Conversion.RawDataToObject(headerBytes, typeof(IOCTL.OUTPUT_EVENT_TO_USER));

          const uint ERROR_SUCCESS = 0;
          const uint DRIVER_CLOSING = 2;
          const uint RESIZE_DATA_BUFFER = 1;

          // Status decides how the header is read: 0 carries an event, 1 asks for a larger buffer
          // and 2 reports that the driver is closing. Any other value ends this call with
          // continueReading still true.
          switch (outIoctl.Status)
          {
            case ERROR_SUCCESS:
              switch (outIoctl.Operation)
              {
                case IOCTL.Cmd.OPERATION_DECRYPT:
                  {
                    Service.Log.Write(DALTALIX.Log.LogSeverity.Detailed, DALTALIX.Log.LogCat.STDT, "Event: operation decrypt");
                    var ioctl = (DecryptEvent)Conversion.RawDataToObject(contentBytes, typeof(DecryptEvent));
                    // Encrypt and decrypt events are handed the shared buffer for their data,
                    // while lookup, close and change events carry everything in their body.
                    var buffer = FindBuffer(ioctl.pUserBuffer);
                    handler.Decrypt(buffer, outIoctl.DriverContext, ioctl);
                  }
                  break;

                case IOCTL.Cmd.OPERATION_ENCRYPT:
                  {
                    Service.Log.Write(DALTALIX.Log.LogSeverity.Detailed, DALTALIX.Log.LogCat.STDT, "Event: operation encrypt");
                    var ioctl = (EncryptEvent)Conversion.RawDataToObject(contentBytes, typeof(EncryptEvent));
                    var buffer = FindBuffer(ioctl.pUserBuffer);
                    handler.Encrypt(buffer, outIoctl.DriverContext, ioctl);
                  }
                  break;

                case IOCTL.Cmd.OPERATION_FILE_CLOSE:
                  {
                    Service.Log.Write(DALTALIX.Log.LogSeverity.Detailed, DALTALIX.Log.LogCat.STDT, "Event: operation file close");
                    var ioctl = (FileCloseEvent)Conversion.RawDataToObject(contentBytes, typeof(FileCloseEvent));
                    handler.FileClose(outIoctl.DriverContext, ioctl);
                  }
                  break;

                case IOCTL.Cmd.OPERATION_FILE_LOOKUP:
                  {
                    Service.Log.Write(DALTALIX.Log.LogSeverity.Detailed, DALTALIX.Log.LogCat.STDT, "Event: operation file lookup");
                    var ioctl = (FileLookupEvent)Conversion.RawDataToObject(contentBytes, typeof(FileLookupEvent));
                    handler.FileLookup(outIoctl.DriverContext, ioctl);
                  }
                  break;

                case IOCTL.Cmd.OPERATION_HEARTBEAT:
                  {
                    Service.Log.Write(DALTALIX.Log.LogSeverity.Detailed, DALTALIX.Log.LogCat.STDT, "Event: operation heartbeat");
                    // The heartbeat handler's answer becomes the return value, so the handler can
                    // stop HandleEvents.
                    continueReading = handler.HeartBeat(outIoctl.DriverContext);
                  }
                  break;

                case IOCTL.Cmd.OPERATION_POLICY_OR_PASSWORD_CHANGE:
                  {
                    Service.Log.Write(DALTALIX.Log.LogSeverity.Detailed, DALTALIX.Log.LogCat.STDT, "Event: operation policy change");
                    var ioctl = (PolicyChangeEvent)Conversion.RawDataToObject(contentBytes, typeof(PolicyChangeEvent));
                    handler.PolicyChange(outIoctl.DriverContext, ioctl);
                  }
                  break;

                case IOCTL.Cmd.OPERATION_RENAME_ALLOWED_LOOKUP:
                  {
                    Service.Log.Write(DALTALIX.Log.LogSeverity.Detailed, DALTALIX.Log.LogCat.STDT, "Event: operation rename allowed lookup");
                    var ioctl = (RenameAllowedLookupEvent)Conversion.RawDataToObject(contentBytes, typeof(RenameAllowedLookupEvent));
                    handler.RenameAllowedLookup(outIoctl.DriverContext, ioctl);
                  }
                  break;

                case IOCTL.Cmd.OPERATION_RENAME_STREAM_HEADER_UPDATE:
                  {
                    Service.Log.Write(DALTALIX.Log.LogSeverity.Detailed, DALTALIX.Log.LogCat.STDT, "Event: operation stream header update");
                    var ioctl = (RenameStreamHeaderEvent)Conversion.RawDataToObject(contentBytes, typeof(RenameStreamHeaderEvent));
                    handler.RenameStreamHeaderUpdate(outIoctl.DriverContext, ioctl);
                  }
                  break;

                case IOCTL.Cmd.OPERATION_STREAM_CLOSE:
                  {
                    Service.Log.Write(DALTALIX.Log.LogSeverity.Detailed, DALTALIX.Log.LogCat.STDT, "Event: operation stream close");
                    var ioctl = (StreamCloseEvent)Conversion.RawDataToObject(contentBytes, typeof(StreamCloseEvent));
                    handler.StreamClose(outIoctl.DriverContext, ioctl);
                  }
                  break;

                case IOCTL.Cmd.OPERATION_STREAM_LOOKUP:
                  {
                    Service.Log.Write(DALTALIX.Log.LogSeverity.Detailed, DALTALIX.Log.LogCat.STDT, "Event: operation stream lookup");
                    var ioctl = (StreamLookupEvent)Conversion.RawDataToObject(contentBytes, typeof(StreamLookupEvent));
                    handler.StreamLookup(outIoctl.DriverContext, ioctl);
                  }
                  break;

                case IOCTL.Cmd.OPERATION_TOO_NEW_HEADER:
                  {
                    Service.Log.Write(DALTALIX.Log.LogSeverity.Detailed, DALTALIX.Log.LogCat.STDT, "Event: operation too new header");
                    var ioctl = (TooNewHeaderEvent)Conversion.RawDataToObject(contentBytes, typeof(TooNewHeaderEvent));
                    handler.TooNewHeader(outIoctl.DriverContext, ioctl);
                  }
                  break;

                case IOCTL.Cmd.OPERATION_VOLUME_CLOSE:
                  {
                    Service.Log.Write(DALTALIX.Log.LogSeverity.Detailed, DALTALIX.Log.LogCat.STDT, "Event: operation volume close");
                    var ioctl = (VolumeCloseEvent)Conversion.RawDataToObject(contentBytes, typeof(VolumeCloseEvent));
                    handler.VolumeClose(outIoctl.DriverContext, ioctl);
                  }
                  break;

                case IOCTL.Cmd.OPERATION_VOLUME_LOOKUP:
                  {
                    Service.Log.Write(DALTALIX.Log.LogSeverity.Detailed, DALTALIX.Log.LogCat.STDT, "Event: operation volume lookup");
                    var ioctl = (VolumeLookupEvent)Conversion.RawDataToObject(contentBytes, typeof(VolumeLookupEvent));
                    handler.VolumeLookup(outIoctl.DriverContext, ioctl);
                  }
                  break;

                default:
                  // Unknown operations receive the raw body and its length, so the handler decides
                  // what to do with them.
                  handler.Unknown(outIoctl.Operation, outIoctl.DriverContext, ref contentBytes,
                                  bytesReturned - Marshal.SizeOf(typeof(IOCTL.OUTPUT_EVENT_TO_USER)));
                  break;
              }

              break;

            case RESIZE_DATA_BUFFER:
              // continue inside try runs the finally block, which frees both buffers and completes
              // the IOCTL, and then repeats the request with the size the driver reported.
              // Example: a required size of 8192 gives an outSize of 8192 plus the header size on
              // the next pass.
              outBufferSize = (int)outIoctl.RequiredBuffSize;
              continue;

            case DRIVER_CLOSING:
              continueReading = false;
              break;
          }

        }
        finally
        {
          Marshal.FreeHGlobal(inBuffer);
          Marshal.FreeHGlobal(outBuffer);

          CompleteIOCtl();

        }

        // Every path except a resize leaves the loop after a single event.
        break;
      }


      return continueReading;
    }

    public bool WaitForReportEvent(int timeout)
    {
      // True only for result 0, meaning the event was signaled; a timeout or a failure gives
      // false. Because the event is auto-reset, a successful wait also consumes the signal.
      int result = Native.Win32.kernel.WaitForSingleObjectEx(m_hEvent, timeout, false);
      if (result == 0)
        return true;
      else
        return false;
    }

    public void HandleEvents(ISesEventHandler handler)
    {
      try
      {
        // Drains events until GetModifyEvent returns false. An exception from the handler or from
        // a request ends the loop, and the device is still closed.
        bool call = true;

        while (call)
        {
          call = GetModifyEvent(handler);
        }
      }
      finally
      {
        m_driver.Close();
      }
    }

    /// <summary>
    /// Returns crypto results to the driver
    /// </summary>
    /// <param name="Status"></param>
    /// <param name="DriverContext"></param>
    /// <param name="bytesInCryptoBuffer"></param>
    /// <param name="buffer"></param>
    /// <returns></returns>
    public bool CryptoToDriver(uint Status, Int64 DriverContext, uint bytesInCryptoBuffer, UnmanagedMemory buffer)
    {

      StartIOCtl("CryptoToDriver");

      var inIoctl = new IOCTL.INPUT_CRYPTO_TO_DRVR();
      int inSize = Marshal.SizeOf(inIoctl);

      var outIoctl = new IOCTL.OUTPUT_CRYPTO_TO_DRVR();
      int outSize = Marshal.SizeOf(outIoctl);

      bool moreInBuffer = false;

      inIoctl.Status = Status;
      inIoctl.DriverContext = DriverContext;

      inIoctl.BytesInCryptoBuffer = bytesInCryptoBuffer;
      // The shared buffer's address goes back as a 64-bit value, along with how many of its bytes
      // hold results and the status for the driver's context.
      inIoctl.pUserBuffer = ((IntPtr)buffer.Buffer).ToInt64();

      Auth(inIoctl, inIoctl.GetType(), ref inIoctl.Authentication);

      IntPtr inBuffer = IntPtr.Zero;
      IntPtr outBuffer = IntPtr.Zero;

      try
      {

        inBuffer = Marshal.AllocHGlobal(inSize);
        Marshal.StructureToPtr(inIoctl, inBuffer, false);

        outBuffer = Marshal.AllocHGlobal(outSize);

        int bytesReturned = 0;

        int status = Control(IOCTL.FIPS_CRYPTO_TO_DRVR, inBuffer, inSize, outBuffer, outSize, ref bytesReturned);
        if (status != DALTALIX.Native.Win32.kernel.ERROR_SUCCESS)
        {
          throw new SESException("CryptoToDriver.DeviceIOControl", status);
        }

        if (bytesReturned != outSize)
          throw new SESException("CryptoToDriver.DeviceIOControl", string.Format("return size mismatch: {0} - {1}", outSize, bytesReturned));


        outIoctl = (IOCTL.OUTPUT_CRYPTO_TO_DRVR)Marshal.PtrToStructure(outBuffer, typeof(IOCTL.OUTPUT_CRYPTO_TO_DRVR));
        // Any nonzero bMoreToCrypto gives true.
        moreInBuffer = Convert.ToBoolean(outIoctl.bMoreToCrypto);

      }
      finally
      {
        if (inBuffer != IntPtr.Zero)
          Marshal.FreeHGlobal(inBuffer);
        if (outBuffer != IntPtr.Zero)
          Marshal.FreeHGlobal(outBuffer);
        m_driver.Close();
        CompleteIOCtl();
      }
      return moreInBuffer;

    }

    /// <summary>
    /// Clears every byte, so glob bytes beyond the copied count are sent as zeros.
    /// </summary>
    private void ZeroBuffer(byte[] buffer)
    {
      for (int i = 0; i < buffer.Length; i++)
      {
        buffer[i] = 0;
      }
    }

    /// <summary>
    /// Copies the first bytesToCopy bytes. A null source leaves dest unchanged, and a count larger
    /// than either array throws IndexOutOfRangeException.
    /// </summary>
    private void CopyBuffer(int bytesToCopy, byte[] source, byte[] dest)
    {
      if (source != null)
      {
        for (int i = 0; i < bytesToCopy; i++)
        {
          dest[i] = source[i];
        }
      }
    }

    public bool FileHandleToDriver(uint Status, Int64 DriverContext, uint ClientHeaderInstructions, uint ClientFileAccessInstructions, bool bNotifyClientOnClose, int bytesInGlob, byte[] glob)
    {

      // The log label and exception texts use the name FileHeaderToDriver for this request.
      StartIOCtl("FileHeaderToDriver");

      var inIoctl = new IOCTL.INPUT_FILE_HANDLE_TO_DRVR();
      int inSize = Marshal.SizeOf(inIoctl);

      var outIoctl = new IOCTL.OUTPUT_FILE_HANDLE_TO_DRVR();
      int outSize = Marshal.SizeOf(outIoctl);

      bool moreInBuffer = false;
      inIoctl.Status = Status;
      inIoctl.DriverContext = DriverContext;
      inIoctl.ClientHeaderInstructions = ClientHeaderInstructions;
      inIoctl.ClientFileAccessInstructions = ClientFileAccessInstructions;
      // Convert.ToByte sends 1 when the driver should notify the client on close and 0 otherwise.
      inIoctl.NotifyClientOnClose = Convert.ToByte(bNotifyClientOnClose);
      inIoctl.ValidBytesInThisGlob = bytesInGlob;
      // The glob is zeroed and then filled with bytesInGlob bytes. A null glob still sends
      // ValidBytesInThisGlob as given, with nothing copied in.
      ZeroBuffer(inIoctl.Glob);
      CopyBuffer(bytesInGlob, glob, inIoctl.Glob);

      // Signed after the glob is filled, so the signature covers it.
      Auth(inIoctl, inIoctl.GetType(), ref inIoctl.Authentication);

      IntPtr inBuffer = IntPtr.Zero;
      IntPtr outBuffer = IntPtr.Zero;

      try
      {

        inBuffer = Marshal.AllocHGlobal(inSize);
        Marshal.StructureToPtr(inIoctl, inBuffer, false);

        outBuffer = Marshal.AllocHGlobal(outSize);

        int bytesReturned = 0;

        int status = Control(IOCTL.FILE_HEADER_TO_DRVR, inBuffer, inSize, outBuffer, outSize, ref bytesReturned);
        if (status != DALTALIX.Native.Win32.kernel.ERROR_SUCCESS)
        {
          throw new SESException("FileHeaderToDriver.DeviceIOControl", status);
        }

        // Like the other ...ToDriver replies, the output must match the structure size exactly.
        if (bytesReturned != outSize)
          throw new SESException("FileHeaderToDriver.DeviceIOControl", string.Format("return size mismatch: {0} - {1}", outSize, bytesReturned));


        outIoctl = (IOCTL.OUTPUT_FILE_HANDLE_TO_DRVR)Marshal.PtrToStructure(outBuffer, typeof(IOCTL.OUTPUT_FILE_HANDLE_TO_DRVR));
        moreInBuffer = Convert.ToBoolean(outIoctl.bMoreToCrypto);

      }
      finally
      {
        if (inBuffer != IntPtr.Zero)
          Marshal.FreeHGlobal(inBuffer);
        if (outBuffer != IntPtr.Zero)
          Marshal.FreeHGlobal(outBuffer);
        m_driver.Close();
        CompleteIOCtl();
      }
      return moreInBuffer;

    }

    public bool StreamHandleToDriver(uint Status, Int64 DriverContext, uint ClientHeaderInstructions, int bytesInGlob, byte[] glob)
    {

      StartIOCtl("StreamHandleToDriver");

      var inIoctl = new IOCTL.INPUT_STREAM_HANDLE_TO_DRVR();
      int inSize = Marshal.SizeOf(inIoctl);

      var outIoctl = new IOCTL.OUTPUT_STREAM_HANDLE_TO_DRVR();
      int outSize = Marshal.SizeOf(outIoctl);

      bool moreInBuffer = false;

      inIoctl.Status = Status;
      inIoctl.DriverContext = DriverContext;
      inIoctl.ClientHeaderInstructions = ClientHeaderInstructions;
      inIoctl.ValidBytesInThisGlob = bytesInGlob;
      ZeroBuffer(inIoctl.Glob);
      // Same zero-then-copy handling of the glob as FileHandleToDriver, before signing.
      CopyBuffer(bytesInGlob, glob, inIoctl.Glob);

      Auth(inIoctl, inIoctl.GetType(), ref inIoctl.Authentication);

      IntPtr inBuffer = IntPtr.Zero;
      IntPtr outBuffer = IntPtr.Zero;

      try
      {

        inBuffer = Marshal.AllocHGlobal(inSize);
        Marshal.StructureToPtr(inIoctl, inBuffer, false);

        outBuffer = Marshal.AllocHGlobal(outSize);

        int bytesReturned = 0;

        int status = Control(IOCTL.STREAM_HEADER_TO_DRVR, inBuffer, inSize, outBuffer, outSize, ref bytesReturned);
        if (status != DALTALIX.Native.Win32.kernel.ERROR_SUCCESS)
        {
          throw new SESException("StreamHandleToDriver.DeviceIOControl", status);
        }

        if (bytesReturned != outSize)
          throw new SESException("StreamHandleToDriver.DeviceIOControl", string.Format("return size mismatch: {0} - {1}", outSize, bytesReturned));


        outIoctl = (IOCTL.OUTPUT_STREAM_HANDLE_TO_DRVR)Marshal.PtrToStructure(outBuffer, typeof(IOCTL.OUTPUT_STREAM_HANDLE_TO_DRVR));
        moreInBuffer = Convert.ToBoolean(outIoctl.bMoreToCrypto);

      }
      finally
      {
        if (inBuffer != IntPtr.Zero)
          Marshal.FreeHGlobal(inBuffer);
        if (outBuffer != IntPtr.Zero)
          Marshal.FreeHGlobal(outBuffer);
        m_driver.Close();
        CompleteIOCtl();
      }
      return moreInBuffer;

    }

    public bool VolumeHeaderToDriver(uint Status, Int64 DriverContext, uint ClientAccessInstructions)
    {

      StartIOCtl("VolumeHeaderToDriver");

      var inIoctl = new IOCTL.INPUT_VOLUME_HANDLE_TO_DRVR();
      int inSize = Marshal.SizeOf(inIoctl);

      var outIoctl = new IOCTL.OUTPUT_VOLUME_HANDLE_TO_DRVR();
      int outSize = Marshal.SizeOf(outIoctl);

      bool moreInBuffer = false;

      inIoctl.Status = Status;
      inIoctl.DriverContext = DriverContext;
      // Only status, context and access instructions are sent; the reply again reports
      // bMoreToCrypto.
      inIoctl.ClientAccessInstructions = ClientAccessInstructions;

      Auth(inIoctl, inIoctl.GetType(), ref inIoctl.Authentication);

      IntPtr inBuffer = IntPtr.Zero;
      IntPtr outBuffer = IntPtr.Zero;

      try
      {

        inBuffer = Marshal.AllocHGlobal(inSize);
        Marshal.StructureToPtr(inIoctl, inBuffer, false);

        outBuffer = Marshal.AllocHGlobal(outSize);

        int bytesReturned = 0;

        int status = Control(IOCTL.VOLUME_HEADER_TO_DRVR, inBuffer, inSize, outBuffer, outSize, ref bytesReturned);
        if (status != DALTALIX.Native.Win32.kernel.ERROR_SUCCESS)
        {
          throw new SESException("VolumeHeaderToDriver.DeviceIOControl", status);
        }

        if (bytesReturned != outSize)
          throw new SESException("VolumeHeaderToDriver.DeviceIOControl", string.Format("return size mismatch: {0} - {1}", outSize, bytesReturned));


        outIoctl = (IOCTL.OUTPUT_VOLUME_HANDLE_TO_DRVR)Marshal.PtrToStructure(outBuffer, typeof(IOCTL.OUTPUT_VOLUME_HANDLE_TO_DRVR));
        moreInBuffer = Convert.ToBoolean(outIoctl.bMoreToCrypto);

      }
      finally
      {
        if (inBuffer != IntPtr.Zero)
          Marshal.FreeHGlobal(inBuffer);
        if (outBuffer != IntPtr.Zero)
          Marshal.FreeHGlobal(outBuffer);
        m_driver.Close();
        CompleteIOCtl();
      }
      return moreInBuffer;

    }

    public bool RenameAllowedToDriver(uint Status, Int64 DriverContext, uint ClientAccessInstructions)
    {

      StartIOCtl("RenameAllowedToDriver");

      var inIoctl = new IOCTL.INPUT_RENAME_ALLOWED_TO_DRVR();
      int inSize = Marshal.SizeOf(inIoctl);

      var outIoctl = new IOCTL.OUTPUT_RENAME_ALLOWED_TO_DRVR();
      int outSize = Marshal.SizeOf(outIoctl);

      bool moreInBuffer = false;

      inIoctl.Status = Status;
      inIoctl.DriverContext = DriverContext;
      // Same three-field shape as VolumeHeaderToDriver, sent with the rename-allowed control code.
      inIoctl.ClientAccessInstructions = ClientAccessInstructions;

      Auth(inIoctl, inIoctl.GetType(), ref inIoctl.Authentication);

      IntPtr inBuffer = IntPtr.Zero;
      IntPtr outBuffer = IntPtr.Zero;

      try
      {

        inBuffer = Marshal.AllocHGlobal(inSize);
        Marshal.StructureToPtr(inIoctl, inBuffer, false);

        outBuffer = Marshal.AllocHGlobal(outSize);

        int bytesReturned = 0;

        int status = Control(IOCTL.RENAME_ALLOWED_TO_DRVR, inBuffer, inSize, outBuffer, outSize, ref bytesReturned);
        if (status != DALTALIX.Native.Win32.kernel.ERROR_SUCCESS)
        {
          throw new SESException("RenameAllowedToDriver.DeviceIOControl", status);
        }

        if (bytesReturned != outSize)
          throw new SESException("RenameAllowedToDriver.DeviceIOControl", string.Format("return size mismatch: {0} - {1}", outSize, bytesReturned));


        outIoctl = (IOCTL.OUTPUT_RENAME_ALLOWED_TO_DRVR)Marshal.PtrToStructure(outBuffer, typeof(IOCTL.OUTPUT_RENAME_ALLOWED_TO_DRVR));
        moreInBuffer = Convert.ToBoolean(outIoctl.bMoreToCrypto);

      }
      finally
      {
        if (inBuffer != IntPtr.Zero)
          Marshal.FreeHGlobal(inBuffer);
        if (outBuffer != IntPtr.Zero)
          Marshal.FreeHGlobal(outBuffer);
        m_driver.Close();
        CompleteIOCtl();
      }
      return moreInBuffer;

    }

    public bool RenameUpdateToDriver(uint Status, Int64 DriverContext, uint ClientHeaderInstructions, int bytesInGlob, byte[] glob)
    {

      StartIOCtl("RenameUpdateToDriver");

      // Uses the stream-header-update structures with the RENAME_UPDATE_TO_DRVR control code.
      var inIoctl = new IOCTL.INPUT_STREAM_HEADER_UPDATE_TO_DRVR();
      int inSize = Marshal.SizeOf(inIoctl);

      var outIoctl = new IOCTL.OUTPUT_STREAM_HEADER_UPDATE_TO_DRVR();
      int outSize = Marshal.SizeOf(outIoctl);

      bool moreInBuffer = false;

      inIoctl.Status = Status;
      inIoctl.DriverContext = DriverContext;
      inIoctl.ClientHeaderInstructions = ClientHeaderInstructions;
      inIoctl.ValidBytesInThisGlob = bytesInGlob;
      ZeroBuffer(inIoctl.Glob);
      // Glob handling matches FileHandleToDriver: zero the whole array, then copy bytesInGlob
      // bytes.
      CopyBuffer(bytesInGlob, glob, inIoctl.Glob);

      Auth(inIoctl, inIoctl.GetType(), ref inIoctl.Authentication);

      IntPtr inBuffer = IntPtr.Zero;
      IntPtr outBuffer = IntPtr.Zero;

      try
      {

        inBuffer = Marshal.AllocHGlobal(inSize);
        Marshal.StructureToPtr(inIoctl, inBuffer, false);

        outBuffer = Marshal.AllocHGlobal(outSize);

        int bytesReturned = 0;

        int status = Control(IOCTL.RENAME_UPDATE_TO_DRVR, inBuffer, inSize, outBuffer, outSize, ref bytesReturned);
        if (status != DALTALIX.Native.Win32.kernel.ERROR_SUCCESS)
        {
          throw new SESException("RenameUpdateToDriver.DeviceIOControl", status);
        }

        if (bytesReturned != outSize)
          throw new SESException("RenameUpdateToDriver.DeviceIOControl", string.Format("return size mismatch: {0} - {1}", outSize, bytesReturned));


        outIoctl = (IOCTL.OUTPUT_STREAM_HEADER_UPDATE_TO_DRVR)Marshal.PtrToStructure(outBuffer, typeof(IOCTL.OUTPUT_STREAM_HEADER_UPDATE_TO_DRVR));
        moreInBuffer = Convert.ToBoolean(outIoctl.bMoreToCrypto);

      }
      finally
      {
        if (inBuffer != IntPtr.Zero)
          Marshal.FreeHGlobal(inBuffer);
        if (outBuffer != IntPtr.Zero)
          Marshal.FreeHGlobal(outBuffer);
        m_driver.Close();
        CompleteIOCtl();
      }
      return moreInBuffer;

    }

    public int MapVolume(string volume, char driveLetter, string mountPath)
    {

      int status = 0;
      SafeFileHandle safefilehandle = null;

      var volumeLetterStuct = new IOCTL.INPUT_MAP_VOLUME_LETTER();
      using (DALTALIX.Primitives.UnmanagedMemory mem = new Primitives.UnmanagedMemory(Marshal.SizeOf(volumeLetterStuct)))
      {

        // Talks to the volume itself rather than the filter's control device, so this request is
        // not signed and does not use m_driver.
        try
        {
          //
          // Open a handle to the volume
          safefilehandle = Native.Win32.kernel.CreateFile(volume,
                                                          Native.Win32.kernel.AccessMask.GENERIC_READ_WRITE,
                                                          FileShare.Read | FileShare.Write | FileShare.Delete,
                                                          IntPtr.Zero,
                                                          FileMode.Open,
                                                          0,
                                                          IntPtr.Zero);

          // Drive letter and mount path are the whole payload of the FSCTL.
          volumeLetterStuct.DriveLetter = driveLetter;
          volumeLetterStuct.MountPath = mountPath;

          // Zeroed first, so any bytes the structure does not cover are sent as zeros.
          mem.ZeroMemory();
          mem.CopyObject(volumeLetterStuct, 0);

          int bytesreturned;
          // On failure the result is GetLastWin32Error; on success status stays 0.
          if (!DALTALIX.Native.Win32.kernel.DeviceIoControl(safefilehandle,
                                                       IOCTL.FSCTL_DMK_PRIVATE_MSG,
                                                       mem.Buffer,
                                                       mem.Size,
                                                       IntPtr.Zero,
                                                       0,
                                                       out bytesreturned,
                                                       IntPtr.Zero))
          {
            status = Marshal.GetLastWin32Error();
          }
        }
        finally
        {
          // The handle is closed only when it is valid and still open.
          if (safefilehandle != null && !safefilehandle.IsInvalid && !safefilehandle.IsClosed)
          {
            safefilehandle.Close();
          }

        }

      }




      return status;
    }


    /// <summary>
    /// Removes all safe harbors from the device stop not found registry entry
    /// during the next boot
    /// </summary>
    public static void RemoveSafeHarborsSettings()
    {
      // Deletes the persistent directory file from the common store. Any failure is logged at
      // Error level and swallowed, so callers never see it.
      try
      {
        Service.Log.Write(DALTALIX.Log.LogSeverity.Informational, DALTALIX.Log.LogCat.RSD, "Removing All Safe Harbors from policy after reboot");
        using (var commonStore = new Store.CommonStore("Remove Safe Habor", false, false, ""))
        {
          commonStore.DeleteFile(STDT_DIRECTORIES_PERSISTENT_FILE);
        }
      }
      catch (Exception e)
      {
        Service.Log.Write(DALTALIX.Log.LogSeverity.Error, DALTALIX.Log.LogCat.RSD, e, "RemoveSaveHarborSettings failed");
      }
    }
    private const string STDT_DIRECTORIES_PERSISTENT_FILE = @"STDTDirsPers";
    private const string REGISTRY_REMOVABLE_POLICY = @"RemovablePolicy";
    private const string REGISTRY_FIXED_POLICY = @"FixedPolicy";


    // key, string combos
    public static List<TaggedString> ControlRegistryKeysToRemove = new List<TaggedString> {
      new TaggedString("Enum\\Root",              "LEGACY_zesocc"),
      new TaggedString("Services\\EventLog\\System",     "zesocc"),
      new TaggedString("Services",                       "zesocc"),

      new TaggedString("Enum\\Root",              "LEGACY_zesds"),
      new TaggedString("Services\\EventLog\\System",     "zesds"),
      new TaggedString("Services",                       "zesds"),

      new TaggedString("Enum\\Root",              "LEGACY_zesdt"),
      new TaggedString("Services\\EventLog\\System",     "zesdt"),
      new TaggedString("Services",                       "zesdt"),

      new TaggedString("Enum\\Root",              "LEGACY_zesdisk"),
      new TaggedString("Services\\EventLog\\System",     "zesdisk"),
      new TaggedString("Services",                       "zesdisk")
    };

    /// <summary>
    /// Turns on the removable storage policy setting
    /// </summary>
    public static void AddRSDSettings()
    {
      try
      {
        Service.Log.Write(DALTALIX.Log.LogSeverity.Detailed, DALTALIX.Log.LogCat.RSD, "Add RSD Settings");
        string keyName = ZESDT_REGISTRY_CLIENT_PARAMETERS;
        // The default 10 stands in for a missing value. An absent or non-1 value is overwritten
        // with 1, and an existing 1 is left alone.
        if (RegHelper.GetRegistryInt(m_HKLM_Root, keyName, REGISTRY_REMOVABLE_POLICY, 10) != 1)
        {
          RegHelper.SetRegistryInt(m_HKLM_Root, keyName, REGISTRY_REMOVABLE_POLICY, 1);
        }
      }
      catch (Exception e)
      {
        Service.Log.Write(DALTALIX.Log.LogSeverity.Error, DALTALIX.Log.LogCat.RSD, e, "AddRSDSettings failed");
      }
    }

    /// <summary>
    /// Turns off the removable storage policy setting
    /// </summary>
    public static void RemoveRSDSettings()
    {
      try
      {
        Service.Log.Write(DALTALIX.Log.LogSeverity.Informational, DALTALIX.Log.LogCat.RSD, "Removing Removal storage encryption policy after reboot");
        string keyName = ZESDT_REGISTRY_CLIENT_PARAMETERS;
        // Writes 0 unconditionally; errors are logged, not thrown.
        RegHelper.SetRegistryInt(m_HKLM_Root, keyName, REGISTRY_REMOVABLE_POLICY, 0);
      }
      catch (Exception e)
      {
        Service.Log.Write(DALTALIX.Log.LogSeverity.Error, DALTALIX.Log.LogCat.RSD, e, "RemoveRSDSettings failed");
      }

    }

    static public List<string> DefenseResourceFiles
    {
      get
      {
        var list = new List<string>();

        // Editions are compared by their order: up to Server 2003 picks the XP file, up to Server
        // 2008 the Vista file, anything newer the Win7 file. The list always holds exactly one
        // entry.
        if (OS.Edition <= OSEdition.WindowsServer2003)
        {
          list.Add("RWSOCC_XP_xml");
        }
        else if (OS.Edition <= OSEdition.WindowsServer2008)
        {
          list.Add("RWSOCC_VISTA_xml");
        }
        else
        {
          list.Add("RWSOCC_WIN7_xml");
        } 
         
        return list;
      }
    }

    static public bool InUse
    {
      get
      {
        return m_inUse;
      }
      set
      {
        // Setting false is ignored, so once any instance has opened the device the static flag
        // stays true for the life of the process.
        if (value == true)
          m_inUse = true;
      }
    }
    static private bool m_inUse = false;

    static public bool DriverNeedsCleanup
    {
      get
      {
        // True as soon as any one service reports a partial install.
        foreach (var serviceName in ServiceNames)
        {
          if (Driver.IsPartialInstall(DALTALIX.Log.LogCat.STDT, "DriverNeedsCleanup", serviceName))
            return true;
        }
        return false;
      }
    }

    static public bool IsServiceInstalled
    {
      get
      {
        // All four services must be installed; the first missing one gives false.
        foreach (var serviceName in ServiceNames)
        {
          if (!Driver.IsServiceInstalled(DALTALIX.Log.LogCat.STDT, "IsServiceInstalled", serviceName))
            return false;
        }
        return true;
      }
    }

    static public bool IsLoaded
    {
      get
      {
        foreach (var serviceName in ServiceNames)
        {
          bool loaded = false;
          // A nonzero query status counts as not loaded, just like a service that is not running.
          if (Driver.IsDriverRunning(DALTALIX.Log.LogCat.STDT, serviceName, out loaded) != 0 || !loaded)
            return false;
        }
        return true;
      }
    }


    static public bool VerifyFiles(out List<string> filesNotfound, out List<string> failedVerify)
    {
      Service.Log.Write(DALTALIX.Log.LogSeverity.Diagnostic, DALTALIX.Log.LogCat.STDT, "Verify SES Driver Files called");
      failedVerify = new List<string>();
      filesNotfound = new List<string>();
      var sourceDir = Path.Combine(Service.Directories.ExecPath, "Drivers");

      // XP and earlier use WXP_Drivers, editions up to Vista use WNET_Drivers, and later editions
      // use the Drivers folder itself.
      if (OS.Edition <= OSEdition.WindowsXP)
      {
        sourceDir = Path.Combine(sourceDir, "WXP_Drivers");
      }
      else if (OS.Edition <= OSEdition.WindowsVista)
      {
        sourceDir = Path.Combine(sourceDir, "WNET_Drivers");
      }

      foreach (var serviceName in ServiceNames)
      {
        string sxsFileName;
        string destDir;

        destDir = Path.Combine(Service.Directories.WindowsPath, "system32\\drivers");
        string baseName = serviceName;
        string sysFileName = Path.ChangeExtension(baseName, "sys");
        string serviceName_sys;

        serviceName_sys = serviceName + ".sys";

        // Source names compared here are, for example, zesdt.sys.x86 on 32-bit and zesdt.sys.x64 on
        // 64-bit, each against system32\drivers\zesdt.sys.
        if (OS.Is32Bit)
          sxsFileName = sysFileName + ".x86";
        else
          sxsFileName = sysFileName + ".x64";

        string sourceFile = Path.Combine(sourceDir, sxsFileName);
        string destFile = Path.Combine(destDir, serviceName_sys);

        // A file missing on either side only goes into filesNotfound; contents are compared only
        // when both files exist.
        if (!File.Exists(sourceFile) || !File.Exists(destFile))
        {
          filesNotfound.Add(serviceName);
          continue;
        }

        var sourceInfo = new FileInfo(sourceFile);
        var destInfo = new FileInfo(destFile);

        if (!Helper.FilesContentsAreEqual(sourceInfo, destInfo))
        {
          failedVerify.Add(serviceName);
        }
      }
      // True only when both lists are empty.
      if (failedVerify.Count > 0 || filesNotfound.Count > 0)
        return false;

      return true;
    }
    static public int InstallDriverFiles()
    {
      Service.Log.Write(DALTALIX.Log.LogSeverity.Diagnostic, DALTALIX.Log.LogCat.STDT, "Install Driver Files called");

      int status = 0;

      var sourceDir = Path.Combine(Service.Directories.ExecPath, "Drivers");

      if (OS.Edition <= OSEdition.WindowsXP)
      {
        sourceDir = Path.Combine(sourceDir, "WXP_Drivers");
      }
      else if (OS.Edition <= OSEdition.WindowsVista)
      {
        sourceDir = Path.Combine(sourceDir, "WNET_Drivers");
      }

      foreach (var serviceName in ServiceNames)
      {
        string sxsFile;
        string destDir = Path.Combine(Service.Directories.WindowsPath, "system32\\drivers");
        string sys;
        string baseName = serviceName;
        string sysFileName = Path.ChangeExtension(baseName, "sys");

        sys = serviceName + ".sys";

        // Source names here are, for example, zesdt.sys.x86 on 32-bit and zesdt.sys.x64 on 64-bit,
        // copied to system32\drivers\zesdt.sys.
        if (OS.Is32Bit)
          sxsFile = sysFileName + ".x86";
        else
          sxsFile = sysFileName + ".x64";

        string sourceFile = Path.Combine(sourceDir, sxsFile);
        string destFile = Path.Combine(destDir, sys);

        // Stops at the first failed copy and returns its status; files already copied for earlier
        // services stay in place.
        status = Helper.CopyFile(DALTALIX.Log.LogCat.STDT, "SES Install", sourceFile, destFile);
        if (status != 0)
        {
          Service.Log.Write(DALTALIX.Log.LogSeverity.Error, DALTALIX.Log.LogCat.STDT, "Failed to Install file: source: {0}, destination: {1}, error: {2}", sourceFile, destFile, status);
          break;
        }
      }

      return status;
    }

    static public int UpdateDeviceClass()
    {
      int status = 0;

      // create a GUID for each service
      foreach (var serviceName in ServiceNames)
      {
        // Updates the registry referencing a Service's Parameters key which contains a DeviceClass value.
        // If the value does not exist, it is recreated with a new guid value

        try
        {
          string serviceKey = String.Format(@"SYSTEM\CurrentControlSet\services\{0}\Parameters", serviceName);
          using (RegistryKey key = Registry.LocalMachine.CreateSubKey(serviceKey))
          {
            // Every call writes a new lowercase, brace-formatted GUID for each service and
            // replaces any value already there; CreateSubKey creates the Parameters key if it is
            // missing.
            string guid = Guid.NewGuid().ToString("B").ToLower();
            RegHelper.SetRegistryString(key.Name, "DeviceClass", guid);
          }
        }
        catch (Exception ex)
        {
          Service.Log.Write(DALTALIX.Log.LogSeverity.Error, DALTALIX.Log.LogCat.STDT, ex, "Error updating registry value \"DeviceClass\" for service entry {0}, driver will recreate on boot",
            serviceName);
        }
      }
      // Always 0, because per-service errors are only logged.
      return status;

    }

    static public void UninstallCleanup()
    {
      // Registry entries are removed first, then the files. A file that cannot be deleted is
      // logged and the loop moves on.
      Driver.CleanRegistryControlSets(DALTALIX.Log.LogCat.STDT,
        ControlRegistryKeysToRemove);

      foreach (var serviceName in ServiceNames)
      {
        // remove installed drivers from current OS
        string baseName = serviceName;
        string sysFileName = Path.ChangeExtension(baseName, "sys");
        string sysFilePath;
        sysFilePath = Path.Combine(Path.Combine(Service.Directories.WindowsPath, "system32\\drivers"), sysFileName);

        try
        {
          if (File.Exists(sysFilePath))
          {
            File.Delete(sysFilePath);
          }
        }
        catch (Exception ex)
        {
          Service.Log.Write(DALTALIX.Log.LogSeverity.Diagnostic, DALTALIX.Log.LogCat.STDT, ex, @"Exception while attempting to delete SES Driver file {0}", sysFilePath);
        }
      }
    }

    static public void UninstallDriver()
    {
      bool uninstallPassed = true;

      Service.Log.Write(DALTALIX.Log.LogSeverity.Diagnostic, DALTALIX.Log.LogCat.STDT, "Uninstall SES Driver called");

      foreach (var serviceName in ServiceNames)
      {
        Service.Log.Write(DALTALIX.Log.LogSeverity.Diagnostic, DALTALIX.Log.LogCat.STDT, "Uninstall {0} Driver called", serviceName);
        // A service that does not exist counts as removed, so running uninstall a second time
        // still passes.
        int status = DALTALIX.ServiceControl.SCManager.DeleteService(serviceName);

        switch (status)
        {
          case DALTALIX.Native.Win32.kernel.ERROR_SUCCESS:
          case DALTALIX.Native.Win32.kernel.ERROR_SERVICE_DOES_NOT_EXIST:
            // ok
            break;
          default:
            Service.Log.Write(DALTALIX.Log.LogSeverity.Diagnostic, DALTALIX.Log.LogCat.STDT, "Failed to delete {0} service, error: {1}", serviceName, status);
            uninstallPassed = false;
            break;
        }
      }
      // Files and registry entries are removed only if every service deletion succeeded or found
      // nothing to delete.
      if (uninstallPassed)
        UninstallCleanup();
    }

    /// <summary>
    /// return whether or not driver is loaded
    /// outparam for whether or not reboot is necessary
    /// </summary>
    /// <param name="rebootRequired"></param>
    /// <returns></returns>
    public bool EnableDriver(out bool rebootRequired)
    {
      // rebootRequired is always false.
      rebootRequired = false;

      bool running = true;

      foreach (var serviceName in ServiceNames)
      {
        bool isRunning;
        // The query's return code is ignored; only isRunning counts. running stays true only if
        // all four services report running.
        Driver.IsDriverRunning(DALTALIX.Log.LogCat.STDT, serviceName, out isRunning);
        running &= isRunning;
        if (!isRunning)
          Service.Log.Write(DALTALIX.Log.LogSeverity.Diagnostic, DALTALIX.Log.LogCat.STDT, "Enable Driver: {0} not running", serviceName);
      }
      // The Boot state is recorded and the start types are set even when services are not running,
      // so the return value describes the state before this call rather than after it.
      RegistryMonitorValues.Instance.SESDriverStartState = ServiceControl.SCManager.SERVICE_BOOTSTART;
      foreach (var serviceName in ServiceNames)
      {
        Driver.SetStartType(DALTALIX.Log.LogCat.STDT, serviceName, DALTALIX.ServiceControl.SERVICE_START_TYPES.BOOT_START);
      }
      return running;
    }

    /// <summary>
    /// Disable driver
    /// </summary>
    public void DisableDriver()
    {
      // Records the Disabled state first, then disables each service in ServiceNames order.
      RegistryMonitorValues.Instance.SESDriverStartState = ServiceControl.SCManager.SERVICE_DISABLED;
      foreach (var serviceName in ServiceNames)
      {
        Driver.DisableDriver(DALTALIX.Log.LogCat.STDT, serviceName);
      }
    }
    #endregion
  }
}
