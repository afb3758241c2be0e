/*
 * Callbacks for process creation and termination, each given the process and parent ids, plus an
 * Unknown fallback that carries the raw type.
 */
namespace DALTALIX.DriverIO.ProcessWatch
{
    public interface IPWReportEvent
    {
        bool ProcessCreated(int ProcessId, int ParentId, string FullyQualifiedName);
        bool ProcessTerminated(int ProcessId, int ParentId);
        bool Unknown(uint type, int ProcessId, int ParentId, string FullyQualifiedName);
    }


}
