/*
 * Checks the IniFile reader and writer against real files, and Formulas.RealToFraction against
 * fixed expected fractions. Each file test builds its own file and deletes it in finally, so runs
 * leave nothing behind.
 */
using System;
using System.IO;
using Utilities;
using Xunit;

namespace J1939Configurator.Tests
{
    /// <summary>
    /// Jobs 1, 2 and 7: the driver name in the INI file, and the T01 scaling as a fraction.
    /// </summary>
    public class UtilitiesTests
    {
        [Fact]
        public void IniFile_DriverNameRoundTripKeepsOtherLines()
        {
            // A fresh GUID name keeps parallel or repeated runs from sharing a file.
            string c_path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
            // The section is written "[can]" but accessed as "CAN", so the asserts below require
            // case-insensitive section names.
            File.WriteAllLines(c_path, new[] { "[View]", "Width=800", "", "[can]", "Bitrate=250", "", "[Other]", "Key=1" });
            try
            {
                IniFile c_ini = new IniFile(c_path);
                string c_value = "unchanged";
                // A missing key returns false and must leave the ref value untouched.
                Assert.False(c_ini.ReadString("CAN", "Can1_DllName", ref c_value));
                Assert.Equal("unchanged", c_value);

                Assert.True(c_ini.WriteString("CAN", "Can1_DllName", "/opt/can/other.dll"));
                // A second IniFile instance proves the value reached the disk.
                Assert.True(new IniFile(c_path).ReadString("CAN", "Can1_DllName", ref c_value));
                Assert.Equal("/opt/can/other.dll", c_value);
                // The new key goes after the last entry of its section, before the blank line,
                // with every other line kept.
                Assert.Equal(new[] { "[View]", "Width=800", "", "[can]", "Bitrate=250", "Can1_DllName=/opt/can/other.dll", "", "[Other]", "Key=1" },
                    File.ReadAllLines(c_path));

                // A second write replaces the line; a missing section is added at the end.
                Assert.True(c_ini.WriteString("CAN", "Can1_DllName", "stwpeak2.dll"));
                Assert.True(c_ini.WriteString("New", "A", "b"));
                Assert.Equal(new[] { "[View]", "Width=800", "", "[can]", "Bitrate=250", "Can1_DllName=stwpeak2.dll", "", "[Other]", "Key=1", "[New]", "A=b" },
                    File.ReadAllLines(c_path));
                // Keys are looked up only within their own section.
                Assert.False(c_ini.ReadString("Other", "Can1_DllName", ref c_value));
            }
            finally
            {
                File.Delete(c_path);
            }

            // The directory cannot exist beneath a file path, so the write must return false
            // rather than throw.
            Assert.False(new IniFile(Path.Combine(c_path, "no", "such.ini")).WriteString("CAN", "Can1_DllName", "x"));
        }

        [Fact]
        public void IniFile_EmptyPathIsTheProgramsOwnFile()
        {
            // An empty path must resolve to the entry assembly's name plus ".ini" in the base
            // directory.
            string c_path = Path.Combine(AppContext.BaseDirectory, System.Reflection.Assembly.GetEntryAssembly().GetName().Name + ".ini");
            // The spaces around "=" must be trimmed on reading.
            File.WriteAllLines(c_path, new[] { "[CAN]", "Can1_DllName = my.dll" });
            try
            {
                string c_value = "";
                Assert.True(new IniFile("").ReadString("CAN", "Can1_DllName", ref c_value));
                Assert.Equal("my.dll", c_value);
            }
            finally
            {
                File.Delete(c_path);
            }
        }

        /// <summary>
        /// π expects 22/7, although |22/7 − π| ≈ 0.00126 exceeds 0.001, which fits only if the
        /// tolerance is relative (≈0.0004 of π).
        /// </summary>
        [Theory]
        [InlineData(31.0, 0.001, 31, 1)]
        [InlineData(31.25, 0.001, 125, 4)]
        [InlineData(0.5, 0.001, 1, 2)]
        [InlineData(Math.PI, 0.001, 22, 7)]
        [InlineData(-0.75, 0.001, -3, 4)]
        public void RealToFraction_SmallestDenominatorWithinAccuracy(double of64_value, double of64_accuracy, int osn_n, int osn_d)
        {
            Formulas.Fraction t_fraction = Formulas.RealToFraction(of64_value, of64_accuracy);
            Assert.Equal(osn_n, t_fraction.N);
            Assert.Equal(osn_d, t_fraction.D);
        }
    }
}
