/*
 * Holds the settings for flashing ESP32 firmware: serial and flash parameters, burn and erase
 * flags, a burning limit, a sync path, a version and the list of images to write.
 */
namespace LanmeDex.SuperbotMini.BiSaiBan.Models {
    class Esp32FirmwareInfo {
        public string Baudrate { get; set; }
        public Detail[] Details { get; set; }
        public string DeviceidFilter { get; set; }
        public string FlashFrequency { get; set; }
        public string FlashMode { get; set; }
        public string FlashSize { get; set; }
        public bool IsBurn { get; set; }
        public bool IsEraseFlash { get; set; }
        public byte MaxBurningLimit { get; set; }
        public string SyncPath { get; set; }
        public string Version { get; set; }

        /// <summary>
        /// Pairs a flash address with the download path of the image written there.
        /// </summary>
        public class Detail {
            public int Address { get; set; }
            public string DownloadPath { get; set; }
        }
    }
}
