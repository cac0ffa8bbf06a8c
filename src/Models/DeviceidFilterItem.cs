/*
 * A caption and content pair whose text form is its caption alone.
 */
namespace LanmeDex.SuperbotMini.BiSaiBan.Models {
    class DeviceidFilterItem {
        public string Caption { get; set; }
        public string Content { get; set; }

        public override string ToString() {
            return this.Caption.ToString();
        }
    }
}
