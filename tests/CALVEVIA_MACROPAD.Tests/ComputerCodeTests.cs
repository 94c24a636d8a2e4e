/*
 * Pins the shape of computer codes made by ComputerCode.FromMachineGuid and the forms that
 * ComputerCode.Normalize accepts or refuses, each failure being an ArgumentException.
 */
using System;
using System.Text.RegularExpressions;
using CalveVia.Licensing;
using Xunit;

namespace CALVEVIA_MACROPAD.Tests
{
    public class ComputerCodeTests
    {
        private const string Guid1 = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";

        [Fact]
        public void FromMachineGuid_GivesPc1CodeWhateverTheCasingOrBraces()
        {
            string code = ComputerCode.FromMachineGuid(Guid1);

            // The code is PC1 followed by eight dash-separated groups of eight uppercase hex
            // digits, so 64 hex digits in all.
            Assert.Matches(new Regex("^PC1(-[0-9A-F]{8}){8}$"), code);
            // The same GUID in uppercase and wrapped in braces must give the identical code, so
            // casing and braces do not change the result.
            Assert.Equal(code, ComputerCode.FromMachineGuid("{" + Guid1.ToUpperInvariant() + "}"));
            // Changing only the last digit of the GUID must give a different code.
            Assert.NotEqual(code, ComputerCode.FromMachineGuid("3f2504e0-4f89-11d3-9a0c-0305e82c3302"));
        }

        [Theory]
        [InlineData("")]
        [InlineData("not-a-guid")]
        [InlineData("00000000-0000-0000-0000-000000000000")]
        public void FromMachineGuid_RefusesEmptyOrUnparsableGuid(string machineGuid)
        {
            Assert.Throws<ArgumentException>(() => ComputerCode.FromMachineGuid(machineGuid));
        }

        [Fact]
        public void Normalize_AcceptsGroupedAndUngroupedForms()
        {
            string code = ComputerCode.FromMachineGuid(Guid1);
            // Builds "pc1-" plus the 64 hex digits in lowercase with the group dashes removed,
            // which Normalize must regroup into the canonical code.
            string ungrouped = "pc1-" + code.Substring(4).Replace("-", "").ToLowerInvariant();

            Assert.Equal(code, ComputerCode.Normalize("  " + code.ToLowerInvariant() + " "));
            Assert.Equal(code, ComputerCode.Normalize(ungrouped));
        }

        [Fact]
        public void Normalize_RefusesWrongPrefixLengthAndDashes()
        {
            string code = ComputerCode.FromMachineGuid(Guid1);
            string hex = code.Substring(4).Replace("-", "");

            // Refused in turn: a prefix other than PC1, a code one character short, and dashes
            // after the first 4 digits instead of every 8.
            Assert.Throws<ArgumentException>(() => ComputerCode.Normalize("PC2-" + code.Substring(4)));
            Assert.Throws<ArgumentException>(() => ComputerCode.Normalize(code.Substring(0, code.Length - 1)));
            Assert.Throws<ArgumentException>(() => ComputerCode.Normalize("PC1-" + hex.Substring(0, 4) + "-" + hex.Substring(4)));
        }
    }
}
