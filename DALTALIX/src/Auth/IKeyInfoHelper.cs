using System;
using System.ServiceModel;

namespace DALTALIX.Auth
{
	/// <summary>
	/// Callback to create shared memory block
	/// </summary>
	/// <param name="input">Output variable to put shared memory
	/// Guids into for caller</param>
	public delegate void Package(out System.Guid[] input);
	/// <summary>
	/// Callback to verify shared memory block
	/// </summary>
	/// <param name="tokens">Guids passed in from caller</param>
	/// <param name="rdwHash">Output variable for callback</param>
	public delegate void Munge(System.Guid[] tokens, out uint rdwHash);
}
