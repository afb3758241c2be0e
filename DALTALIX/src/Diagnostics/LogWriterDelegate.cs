/*
 * Declares a format-and-arguments log callback and the package Progress stages, with Unknown at
 * -1, below Idle.
 */
using System;
namespace DALTALIX.Diagnostics
{
    public delegate void LogWriterDelegate(string format, params object[] args);

    public enum Progress
    {
        Unknown = -1,
        Idle = 0,
        Starting,
        Collecting,
        Packaging,
        SendToDestination,
        Cleanup,
        None = Idle,
        New = Idle,
    };
}
