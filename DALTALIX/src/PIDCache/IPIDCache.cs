/*
 * The process cache of the service as Service.PIDCache holds it (no member is called through the
 * slot yet).
 */
namespace DALTALIX.PIDCache
{
	public interface IPIDCache
	{
	}
}
