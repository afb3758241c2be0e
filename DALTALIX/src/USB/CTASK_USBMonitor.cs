namespace DALTALIX.USB
{
}
