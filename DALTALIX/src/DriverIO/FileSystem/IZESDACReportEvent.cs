/*
 * Callbacks for ZESDAC driver reports: queue upkeep, device add and remove, dropped-event
 * timeouts, unrecognized types and errors while reading reports.
 */
using System;
namespace DALTALIX.DriverIO.FileSystem
{
	public interface IZESDACReportEvent
	{
		void QueueMaintance( int eventsToProcess, ulong eventsStillOnQueue );
		/// <summary>
		/// The device name comes as a separate argument beside the report.
		/// </summary>
		void ZESDAC_AddRemoveDeviceEvent( ZESDAC_AddRemoveDeviceEvent report, string deviceName );
		void QueueTimeout( DateTime queuedTime, ulong eventsDropped, DateTime oldestEventDropped, DateTime dropTime );
		void Unknown( uint type,
					  DateTime queued,
					  int deviceType,
					  string deviceName,
					  byte[] report,
					  int size,
					  string errorStr,
					  int ret );

		void Error( IntPtr outPtr, int returnSize, int rptPosition, 
					int bufferPos, string errorStr, int error );
	}
}
