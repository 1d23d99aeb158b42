namespace FirmwareManagementToolLib
{
    public class FirmwareTypeName
    {
        /// <summary>
        /// The text before the first '_' of a version names its type: BL or APP.
        /// </summary>
        public static FirmwareTypeEnum GetFirmwareType(string version)
        {
            switch ((version ?? "").Split('_')[0])
            {
                case "BL":
                    return FirmwareTypeEnum.Bootloader;
                case "APP":
                    return FirmwareTypeEnum.Application;
                default:
                    return FirmwareTypeEnum.Unknown;
            }
        }
    }
}
