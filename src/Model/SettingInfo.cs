namespace WF6000MultiDownLoader.Model
{
    /// <summary>
    /// Run settings that the main window fills and every port panel's view model shares.
    /// </summary>
    public class SettingInfo
    {
        public int BaudRate { get; set; }

        /// <summary>
        /// ROM-boot mode: maskrom_download instead of the flash loader download.
        /// </summary>
        public bool bmaskrom { get; set; }

        /// <summary>
        /// 0 to 3; bank 3 writes bank 0 and then bank 2.
        /// </summary>
        public int select_bank { get; set; }

        /// <summary>
        /// The bytes of the firmware image file.
        /// </summary>
        public byte[] FWImage { get; set; }
    }
}
