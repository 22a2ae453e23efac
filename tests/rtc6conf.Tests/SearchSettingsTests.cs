/*
 * Round-trips the network search settings through an ini file: values are written as strings,
 * overwritten once, read back through a new IniFile and parsed to their types, and reads of absent
 * keys, sections and files are checked.
 */
using System;
using System.IO;
using IniFileParser;
using rtc6conf;
using Xunit;

namespace rtc6conf.Tests
{
    public class SearchSettingsTests
    {
        [Fact]
        public void SearchSettingsSurviveARestart()
        {
            // A random directory name keeps runs apart, and finally removes it even when an assert
            // fails.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string iniPath = Path.Combine(dir, "rtc6conf.ini");
            try
            {
                // as MainWindow_Closing writes them
                IniFile ini = new IniFile(iniPath);
                ini.IniWriteValue("general", "version", "1.0.0.0");
                ini.IniWriteValue("network settings", "search_enabled", Convert.ToString(false));
                ini.IniWriteValue("network settings", "search_type", Convert.ToString(NetworkSettings.SearchType.IPScan));
                ini.IniWriteValue("network settings", "search_ip", HelperFunctions.ip2str(HelperFunctions.str2ip("10.0.0.5")));
                ini.IniWriteValue("network settings", "search_interval", "1000");
                // the next run writes them again
                ini.IniWriteValue("general", "version", "1.0.0.1");
                ini.IniWriteValue("network settings", "search_enabled", Convert.ToString(true));

                // as MainWindow's constructor reads them
                IniFile read = new IniFile(iniPath);
                Assert.True(bool.Parse(read.IniReadValue("network settings", "search_enabled")));
                NetworkSettings.SearchType type;
                // The enum was written by name, so TryParse reads that name back.
                Assert.True(Enum.TryParse(read.IniReadValue("network settings", "search_type"), out type));
                Assert.Equal(NetworkSettings.SearchType.IPScan, type);
                Assert.Equal(HelperFunctions.str2ip("10.0.0.5"), HelperFunctions.str2ip(read.IniReadValue("network settings", "search_ip")));
                Assert.Equal(1000u, UInt32.Parse(read.IniReadValue("network settings", "search_interval")));
                Assert.Equal("1.0.0.1", read.IniReadValue("general", "version"));
                // Two '[' characters mean exactly the general and network settings sections, so
                // the rewrites added no duplicate section.
                Assert.Equal(2, File.ReadAllText(iniPath).Split('[').Length - 1);

                // A missing key, a missing section and a missing file all read back as empty text
                // instead of throwing.
                Assert.Equal("", read.IniReadValue("network settings", "search_nm"));
                Assert.Equal("", read.IniReadValue("other", "search_ip"));
                Assert.Equal("", new IniFile(Path.Combine(dir, "missing.ini")).IniReadValue("network settings", "search_ip"));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
