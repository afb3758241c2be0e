/*
 * Runs the system driverquery tool twice, once for the verbose driver list and once for driver
 * signing. When Display is off, each result is saved as a text file in the diagnostics directory.
 * When Display is on, each result is wrapped in an XML area document and sent back through the
 * request event. The constructor raises the request timeout before any work runs. work always ends
 * by calling the base work from its finally block. A failure is reported through the same channel
 * that the output would have used.
 */
using System;
using System.IO;
using System.Xml;
using DALTALIX.Native.Win32;
using DALTALIX.Utilities;

namespace DALTALIX.Diagnostics
{
    /// <summary>
    /// Driver Query diagnostics
    /// </summary>
    public class DiagDriverList : DiagProcess
    {
        #region Constructors

        /// <summary>
        /// Sets the timeout to 60 * 30 = 1800 on the same event object that was just handed to the
        /// base constructor, so the longer limit applies to this whole request.
        /// </summary>
        public DiagDriverList(ComponentManagerAbstract mgr, DALTALIX.Event.IEventProducer producer, DALTALIX.Event.XmlEvent eventArg)
            : base(mgr, producer, eventArg)
        {
            // Increase request timeout beyond default, because of:
            // - potentially long DriverQuery duration
            // - .NET overhead in launching WMI service
            eventArg.RequestTimeOut = (60 * 30);
        }

        #endregion

        #region Public Operations

        public override string ObjectName
        {
            get
            {
                // Appends "DriverList" to the base name, giving the name used in failure messages.
                return base.ObjectName + ": " + FileName;
            }
        }

        public string FileName
        {
            get { return "DriverList"; }
        }

        /// <summary>
        /// Processes the DiagDriverList object
        /// </summary>
        /// <param name="mgr">Thread manager responsible for running the thread</param>
        /// <param name="obj">Thread data</param>
        public override void work(ComponentManagerAbstract mgr, object obj, DALTALIXThread threadInfo)
        {
            //Gather global driver information as reported through the Service Control Manager.

            string driverQueryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "driverquery.exe");
            // filePath is declared outside the try so the catch can report which output file was
            // in use when a step failed. It starts empty, so a failure before the first path is
            // assigned reports an empty path.
            string filePath = string.Empty;

            try
            {
               //Gather driver query
                    if (!Display)
                    {
                        filePath = Service.Directories.GetDiagFilePath("DriverQuery.txt");
                        // /V asks driverquery for the verbose listing and /SI for signing
                        // information. The second query below reassigns filePath, so a failure
                        // there is reported against the signing file.
                        Helper.ExecuteCommand(LCat, driverQueryPath, "/V", filePath, Service.Directories.DiagPath, int.MaxValue, false);
                        filePath = Service.Directories.GetDiagFilePath("DriverQuerySigning.txt");
                        Helper.ExecuteCommand(LCat, driverQueryPath, "/SI", filePath, Service.Directories.DiagPath, int.MaxValue, false);
                    }
                    else
                    {
                        // In display mode the output goes to the temp directory and is read back
                        // as one string. That string becomes the File element of its own area
                        // document, so the requester receives two separate results, one per query.
                        filePath = Service.Directories.GetTempFilePath("DriverQuery.txt");
                        Helper.ExecuteCommand(LCat, driverQueryPath, "/V", filePath, Service.Directories.TempPath, int.MaxValue, false);
                        string output = Helper.ReadStringFromFile(filePath);

                        XmlDocument outputdoc;
                        XmlNode outputnode;
                        XmlHelper.CreateAreaDocument("Diagnostics", "Driver Query", out outputdoc, out outputnode);
                        XmlHelper.AddElement("File", output, outputnode, null);
                        m_event.applied(m_producer, this, m_event, XmlHelper.FormatOutput(outputdoc), false);

                        filePath = Service.Directories.GetTempFilePath("DriverQuerySigning.txt");
                        Helper.ExecuteCommand(LCat, driverQueryPath, "/SI", filePath, Service.Directories.TempPath, int.MaxValue, false);
                        output = Helper.ReadStringFromFile(filePath);
                        XmlHelper.CreateAreaDocument("Diagnostics", "Driver Signing", out outputdoc, out outputnode);
                        XmlHelper.AddElement("File", output, outputnode, null);
                        m_event.applied(m_producer, this, m_event, XmlHelper.FormatOutput(outputdoc), false);
                    }
            }
            catch (Exception ex)
            {
                System.Text.StringBuilder message = new System.Text.StringBuilder();
                message.AppendFormat("filePath: {0}", filePath);
                message.AppendFormat("{0} failed: {1}", ObjectName, ex.ToString());
                // In display mode the error text goes back as a single XML result. Otherwise it is
                // written to DriverList.txt in the diagnostics directory.
                if (Display)
                {
                    XmlDocument outputdoc;
                    XmlNode outputnode;
                    XmlHelper.CreateAreaDocument("Diagnostics", "DriverQuery", out outputdoc, out outputnode);
                    XmlHelper.AddElement("File", message.ToString(), outputnode, null);
                    m_event.applied(m_producer, this, m_event, XmlHelper.FormatOutput(outputdoc), false);
                }
                else
                {
                    Helper.WriteUTF8File(Helper.MakeFilePath(FileName + ".txt", Service.Directories.DiagPath), message.ToString());
                }
            }
            finally
            {
                // Being in finally, the base work runs after success, after a handled failure, and
                // also if the catch block itself throws.
                base.work(mgr, obj, threadInfo);
            }
            return;
        }

        #endregion
    } //class
}//namespace
