/*
 * Tables the hardware that ConnectionPresentation.IdentifyUsb infers from USB vendor id, product
 * id, product name and serial, and when ShowBle offers Bluetooth.
 */
using SYRETOR;
using Xunit;

namespace CALVEVIA_MACROPAD.Tests
{
    public class ConnectionPresentationTests
    {
        [Theory]
        [InlineData(0, 0, "RP2040 ESP32 XIAO", "", MacropadHardware.Rp2040Zero)]
        [InlineData(0, 0, "Seeed XIAO ESP32S3", "", MacropadHardware.XiaoEsp32S3)]
        [InlineData(0, 0, "IXVIVIA-TECH_USB-MACROPAD", "IXVIVIA-TECH-MACROPAD", MacropadHardware.XiaoEsp32S3)]
        [InlineData(0x2886, 0x0056, "IXVIVIA-TECH_USB-MACROPAD", "E6614103E7", MacropadHardware.Rp2040Zero)]
        [InlineData(0x2886, 0x0057, "IXVIVIA-TECH_USB-MACROPAD", "E6614103E7", MacropadHardware.Unknown)]
        [InlineData(0x2886, 0x0056, "IXVIVIA-TECH_USB-MACROPAD", "", MacropadHardware.Unknown)]
        public void IdentifyUsb_FirstMatchingRuleWins(int vendorId, int productId, string product, string serial, MacropadHardware expected)
        {
            Assert.Equal(expected, ConnectionPresentation.IdentifyUsb(vendorId, productId, product, serial));
        }

        [Fact]
        public void ShowBle_OnPlusAlwaysElseOnlyForXiaoOrLiveLink()
        {
            // PLUS always shows Bluetooth; PRO shows it for the XIAO board; BASIC on an RP2040
            // shows it only because the last argument is true.
            Assert.True(ConnectionPresentation.ShowBle(MacropadVersion.PLUS, MacropadHardware.Unknown, false));
            Assert.True(ConnectionPresentation.ShowBle(MacropadVersion.PRO, MacropadHardware.XiaoEsp32S3, false));
            Assert.True(ConnectionPresentation.ShowBle(MacropadVersion.BASIC, MacropadHardware.Rp2040Zero, true));
            Assert.False(ConnectionPresentation.ShowBle(MacropadVersion.PRO, MacropadHardware.Rp2040Zero, false));
        }
    }
}
