/*
 * A URL with a size, where -1 means no size is set.
 */
namespace LanmeDex.SuperbotMini.BiSaiBan.Models {
    class DownloadItem {
        public string Url { get; set; }
        public long Size { get; set; } = -1;
    }
}
