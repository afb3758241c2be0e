/*
 * The tags of the extra strings a keyed password is validated with. They are the bits of
 * KeyedPassword.ValidateWith: the extra data is always part of the hash, the machine and user
 * names only when the validation flags select them.
 */
namespace DALTALIX.Auth
{
    public enum AdditionalData
    {
        ExtraData = (int)KeyedPassword.ValidateWith.ALWAYS,
        MachineData = (int)KeyedPassword.ValidateWith.MACHINE_NAME,
        UserData = (int)KeyedPassword.ValidateWith.USER_NAME,
    }
}
