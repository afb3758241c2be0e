/*
 * Serves as the base class for diagnostic jobs started by an XmlEvent. The constructor reads the
 * package name and tag from the event, sets Display from the event type, and, when it is given a
 * producer, creates a worker thread that runs work. Subclasses override work, do their job only
 * when Display is false, and call base.work in a finally block so the event is always reported as
 * applied.
 */
namespace DALTALIX.Diagnostics {
	using System.IO;
	using System.Threading;

	using DALTALIX.Utils;
	using DALTALIX.Base;
	using DALTALIX.Log;
	using DALTALIX.Event;

	// to catch services that fail to respond to debug
public class DiagProcess : IComponentBase, ILogSource {

	// event type of a diagnostics request that produces a file
	const long ASYNC_DIAG_EVENT = 23;

	protected ComponentManagerAbstract m_mgr;
	protected IEventProducer m_producer;
	protected XmlEvent m_event;
	protected DALTALIXThread m_diagThread;

	public DiagProcess(ComponentManagerAbstract mgr, IEventProducer producer, XmlEvent eventArg) {
		m_mgr = mgr;
		m_producer = producer;
		m_event = eventArg;

		// The event's accept callback runs only when a producer is present, and only if the
		// callback is set.
		if (m_producer != null) m_event.accept?.Invoke(producer, this, eventArg);

		ClientStatusHelper.ReadDiagnosticsEvent(m_event, out var packageName, out var packageTag, out var bDisplay);

		PackageName = packageName;
		PackageTag = packageTag;

		// Display is false only for event type 23, the request that produces a file. Any other
		// type is treated as a display request.
		Display = eventArg.eType != ASYNC_DIAG_EVENT;
		if ( m_producer != null) {
			// The thread is created only when a producer exists; without one, work is never
			// scheduled by this class.
			m_diagThread = new DALTALIXThread(ObjectName, m_mgr, this, new DALTALIXThread.ThreadStart(work), false, true, false);
			m_diagThread.LCat = LCat;
			}
		}

	#region ILogSource Member
	public virtual string ObjectName { get { return "Diagnostic"; } }
	public DALTALIXFeature Feature { get { return DALTALIXFeature.Framework; } }
	public LogCat LCat { get { return LogCat.DIAG; } }
	public LogCat LCat2 { get { return LogCat.NIL; } }
	public eSensitivity Sensitivity { get { return eSensitivity.mid; } }
	#endregion

	// if true then this process is being asked to produce a file
	// otherwise - it is being asked to display the file in the report manager
	public bool Display { get; set; }
	public string PackageName { get; set; }
	public string PackageTag { get; set; }

	/// <summary>
	/// The name is resolved inside the diagnostics folder. Any failure is ignored, so a missing or
	/// locked file does not stop the caller.
	/// </summary>
	protected void RemoveFile(string baseName) {
		try {
			string file = Service.Directories.GetDiagFilePath(baseName);
			if (File.Exists(file)) File.Delete(file);
		} catch { }

		}

	public virtual void work(ComponentManagerAbstract mgr, object obj, DALTALIXThread threadInfo) {
		// Reports the event as applied back to the producer. Subclasses call this last, so it runs
		// even after their own errors.
		if (m_producer != null) m_event.applied(m_producer, this, m_event, null, true);
		}
	} // class DiagProcess
}// ns
