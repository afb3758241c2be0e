/*
 * A namespace that KeyedPassword imports but takes no type from. It is declared here, empty, so
 * the import resolves whether or not the other files of that namespace are built.
 */
namespace DALTALIX.Policy
{
}
