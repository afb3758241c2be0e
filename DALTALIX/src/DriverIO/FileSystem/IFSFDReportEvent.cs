/*
 * One callback per report kind from the file-system driver: blocked devices and writes, volume
 * mounts and mount-point mapping, application and DAC access, and allowed reads and writes. Queue
 * upkeep, dropped-event timeouts, unrecognized report types and errors while reading reports have
 * their own members.
 */
using System;
namespace DALTALIX.DriverIO.FileSystem
{
	public interface IFSFDReportEvent
	{
		void QueueMaintance( int eventsToProcess, ulong eventsStillOnQueue );
		void DeviceBlocked( DeviceBlockedEvent report );
		void ROWrite( WriteBlockedEvent report );
		void VolumeMount( VolumeMountEvent report );
		void AppAccessed( FACAccessEvent report );
		void MountPointMapped( MountPointMapEvent report );
		/// <summary>
		/// AllowedRW, OpenFile, FirstRead and FirstWrite share one payload type, so only the method
		/// called tells them apart.
		/// </summary>
		void AllowedRW( AllowedReadWriteEvent report );
		void OpenFile( AllowedReadWriteEvent report );
		void FirstRead( AllowedReadWriteEvent report );
		void FirstWrite( AllowedReadWriteEvent report );
		void VolumeNotMapped( MountPointMapEvent report );
		void QueueTimeout( DateTime queuedTime, ulong eventsDropped, DateTime oldestEventDropped, DateTime dropTime );
		void DACReadWrite( DACReadWriteEvent report );
		void Unknown( uint type,
					  DateTime queued,
					  int deviceType,
					  string deviceName,
					  byte[] report,
					  int size,
					  string errorStr,
					  int ret);

		void Error( IntPtr outPtr, int returnSize, int rptPosition, 
					int bufferPos, string errorStr, int error );
	}
}
