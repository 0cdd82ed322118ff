/*
 * Round-trips integration settings through the saved settings file and through the older
 * comma-separated layout, and drives DataLinkLogger through its size-based roll-over. The settings
 * tests save with IntegrationSettingsList.saveIntegrationSettingsList and read back with
 * getIntegrationSettingsList, either from the saved list or from INI data parsed by IniParser. The
 * log test writes through a named logger and pads its file past the size limit by hand. It then
 * counts the zipped and kept copies by file-name pattern.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DataLinkSharedClasses;
using IniParser;
using Xunit;

// The tests share /usr/share/DataLink and the registry's MasterLocation, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataLink.Tests
{
    /// <summary>
    /// Both test classes that use the shared DataLink folder carry this collection name, so xUnit
    /// places them in one collection.
    /// </summary>
    [Collection("DataLink folder")]
    public class SettingsAndLogTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test.
        /// CreateDirectory does nothing when the folder already exists, so saving settings and
        /// writing logs can count on the folder being there.
        /// </summary>
        public SettingsAndLogTests()
        {
            Directory.CreateDirectory(Constants.baseSavePath);
        }

        [Fact]
        public void LegacySettingsSavedAreReadBackWithQueriesAndCredentials()
        {
            // Most arguments are distinct strings, so a mix-up between two fields shows in the
            // getter comparisons below. The empty eighteenth argument is not checked.
            var setting = new IntegrationSetting("District One", "dbu", "dbp", "sis", "dbhost", "ODBC", "plu", "plp", "https://pl.example/",
                "SFTP", "PowerSchool", true, false, "wu", "wp", "wd", "extra", "", true, "alarm@example.org");
            setting.setFiles(new List<string> { "students", "staff" });
            // The first path holds a comma, so the saved form must keep each list entry whole
            // rather than split it on commas as the old format does.
            setting.setAdditionalFiles(new List<string> { "/data/a,1.csv", "/data/b.csv" });
            setting.setTransferTimes(new List<string> { "8:00 AM", "5:30 PM" });
            setting.setCustomQueries(new Dictionary<string, string> { { "roster", "SELECT 1" }, { "Grades 9/10", "SELECT 2" } });

            IntegrationSettingsList.saveIntegrationSettingsList(new List<IntegrationSetting> { setting }, "3.1");
            // The setting is read back under "DistrictOne", without the space in the name it was
            // given. Single fails the test if no saved setting has that name or if more than one
            // does.
            var read = IntegrationSettingsList.getIntegrationSettingsList(new string[0]).Single(s => s.getName() == "DistrictOne");

            Assert.Equal(new[] { "dbhost", "sis", "ODBC", "SFTP", "https://pl.example/", "plu", "PowerSchool", "extra", "alarm@example.org" },
                new[] { read.getDbHost(), read.getDbName(), read.getDbType(), read.getUploadType(), read.getPlUrl(), read.getPlUser(), read.getSoftwareType(), read.getExtraInfo1(), read.getAlarmEmail() });
            Assert.True(read.getCompression() && read.getSendAlarmEmail() && !read.getImpersonate());
            // Passwords and the Windows user, password and domain must come back exactly as given,
            // whatever form they take in the file.
            Assert.Equal(new[] { "plp", "dbu", "dbp", "wu", "wp", "wd" },
                new[] { read.getPlPass(), read.getDbUser(), read.getDbPass(), read.getWindowsUser(), read.getWindowsPassword(), read.getWindowsDomain() });
            Assert.Equal(new[] { "students", "staff" }, read.getFiles());
            Assert.Equal(new[] { "/data/a,1.csv", "/data/b.csv" }, read.getAdditionalFiles());
            Assert.Equal(new[] { "8:00 AM", "5:30 PM" }, read.getTransferTimes());
            Assert.Equal("SELECT 1", read.getCustomQueries()["roster"]);
            Assert.Equal("SELECT 2", read.getCustomQueries()["Grades 9~10~"]); // a name that can't be a file name is saved under the retry name
        }

        [Fact]
        public void OldFormatTimesAndFilesAreSplitOnCommas()
        {
            string path = Path.GetTempFileName();
            // The section uses the old layout: lists joined by commas, and custom queries as
            // name~query pairs joined by '|'. Each list ends with a trailing separator, and the
            // section has no database type key.
            File.WriteAllText(path, "[Old]\nTransferTimes=08:00,17:00,\nAdditionalFiles=/a.csv,/b.csv\nCustomQuery=q1~SELECT 1|q2~SELECT 2|\n");
            var read = IntegrationSettingsList.getIntegrationSettingsList(new FileIniDataParser().ReadFile(path)).Single();

            // The trailing comma must not produce an empty third time.
            Assert.Equal(new[] { "08:00", "17:00" }, read.getTransferTimes());
            Assert.Equal(new[] { "/a.csv", "/b.csv" }, read.getAdditionalFiles());
            Assert.Equal("SELECT 2", read.getCustomQueries()["q2"]);
            // With no database type in the section, the reader falls back to "MSSQL".
            Assert.Equal("MSSQL", read.getDbType());
        }

        [Fact]
        public void LogEntriesReachTheFileAndRollOverIntoAZipPastTenMegabytes()
        {
            // A logger named RollTest writes to the log path with RollTest inserted before .txt,
            // which is the file the assertions below read.
            string logFile = Constants.logFilePath.Replace(".txt", "") + "RollTest.txt";
            string zipPattern = Path.GetFileName(logFile.Replace(".txt", "")) + "*.zip";
            // Deletes every earlier file whose name starts with the test log's name: the log
            // itself, its archives and any kept copies. This makes the counts below start from
            // zero.
            foreach (var old in Directory.GetFiles(Path.GetDirectoryName(logFile), zipPattern.Replace(".zip", ""))) File.Delete(old);
            var log = new DataLinkLogger("RollTest");

            log.writeLog("first entry");
            Assert.EndsWith(":(RollTest)first entry", File.ReadAllLines(logFile).Single());

            // 10485761 bytes is one more than 10 × 1024 × 1024, so the file is just past ten
            // megabytes and the next write must roll it over.
            File.AppendAllText(logFile, new string('x', 10485761));
            log.writeLog("after roll-over");

            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(logFile), zipPattern));
            // After roll-over the log file starts again and holds only the new entry.
            Assert.EndsWith(":(RollTest)after roll-over", File.ReadAllLines(logFile).Single());

            // Held open by a reader at roll-over: the moved log can't be zipped; it is kept and the entry written.
            File.AppendAllText(logFile, new string('x', 10485761));
            using (new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.True(Task.Run(() => log.writeLog("held")).Wait(10000));
            Assert.EndsWith(":(RollTest)held", File.ReadAllLines(logFile).Single());
            // The kept copy matches the log's name followed by 2 and ending in .txt. The current
            // log does not match that pattern, so exactly one file must.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(logFile), zipPattern.Replace(".zip", "2*.txt")));
        }
    }
}
