/*
 * How a custom message is shown (CustomMessage.DisplayType), and the tag values its XML names
 * (Balloon, Dialog, Timer).
 */
namespace DALTALIX
{
    public static class TagType
    {
        public const int balloon = 0;
        public const int dialog = 1;
        public const int timer = 2;
    }

    public enum CM_DisplayType
    {
        balloon = TagType.balloon,
        dialog = TagType.dialog,
        timer = TagType.timer
    }
}
