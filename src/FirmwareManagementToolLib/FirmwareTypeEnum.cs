/*
 * Kinds of firmware an image can be tagged as; Unknown is the zero default.
 */
namespace FirmwareManagementToolLib
{
    public enum FirmwareTypeEnum
    {
        Unknown,
        Bootloader,
        Application
    }
}
