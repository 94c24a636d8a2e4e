/*
 * Maps USB descriptor values to a hardware kind and decides whether the Bluetooth section shows.
 * IdentifyUsb tries its rules in order: product-name substrings first, then an exact product and
 * serial pair, then vendor id, product id and product name with any other serial.
 */
using System;

namespace SYRETOR
{
    internal static class ConnectionPresentation
    {
        internal static MacropadHardware IdentifyUsb(
            int vendorId, int productId, string product, string serial)
        {
            // Order matters: a product containing "RP2040" is classed as Rp2040Zero even if it
            // also mentions XIAO and ESP32.
            if (product.Contains("RP2040", StringComparison.OrdinalIgnoreCase))
                return MacropadHardware.Rp2040Zero;
            if (product.Contains("XIAO", StringComparison.OrdinalIgnoreCase) &&
                product.Contains("ESP32", StringComparison.OrdinalIgnoreCase))
                return MacropadHardware.XiaoEsp32S3;
            if (product == "IXVIVIA-TECH_USB-MACROPAD" && serial == "IXVIVIA-TECH-MACROPAD")
                return MacropadHardware.XiaoEsp32S3;
            // The shared product name alone already matched XiaoEsp32S3 above when the serial is
            // exactly "IXVIVIA-TECH-MACROPAD"; only other non-empty serials reach this rule.
            if (vendorId == 0x2886 && productId == MainWindow.IXVIVIA_PID &&
                product == "IXVIVIA-TECH_USB-MACROPAD" && !string.IsNullOrEmpty(serial))
                return MacropadHardware.Rp2040Zero;
            return MacropadHardware.Unknown;
        }

        /// <summary>
        /// PLUS edition always shows BLE; any other edition shows it only for XiaoEsp32S3 over USB
        /// or while a BLE link is live.
        /// </summary>
        internal static bool ShowBle(
            MacropadVersion edition, MacropadHardware usbHardware, bool bleConnected)
        {
            if (edition == MacropadVersion.PLUS) return true;
            return usbHardware == MacropadHardware.XiaoEsp32S3 || bleConnected;
        }
    }
}
