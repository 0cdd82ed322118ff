/*
 * Tests two uses of the typed settings data set dataLinkDataSet: tables merged in from another
 * copy must survive a BinaryFormatter round trip with their relations, day columns and defaults
 * intact, and Clone must give a typed, empty copy whose new rows get negative keys. Settings
 * builds a fresh fixture for each call, so the tests never share rows.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using DataLinkSharedClasses;
using Xunit;

namespace DataLink.Tests
{
    public class DataSetTests
    {
        // Rows as the master's answer fills them: children before their parents.
        private static dataLinkDataSet Settings(int dataSetID)
        {
            var data = new dataLinkDataSet();
            var request = data.SISCentralRequest.NewSISCentralRequestRow();
            request.dataSourceID = 2;
            request.sisCentralRequestTypeID = 4;
            data.SISCentralRequest.AddSISCentralRequestRow(request);
            var schedule = data.Schedule.NewScheduleRow();
            schedule.scheduleID = 9;
            schedule.dataSetID = dataSetID;
            schedule.monday = true;
            schedule.timeToExecute = new TimeSpan(8, 30, 0);
            data.Schedule.AddScheduleRow(schedule);
            var set = data.DataSet.NewDataSetRow();
            set.dataSetID = dataSetID;
            set.configurationID = 3;
            data.DataSet.AddDataSetRow(set);
            var config = data.Configuration.NewConfigurationRow();
            config.configurationID = 3;
            config.dataSourceID = 2;
            config.name = "Nightly";
            data.Configuration.AddConfigurationRow(config);
            var source = data.DataSource.NewDataSourceRow();
            source.dataSourceID = 2;
            source.softwareID = 1;
            data.DataSource.AddDataSourceRow(source);
            var software = data.Software.NewSoftwareRow();
            software.softwareID = 1;
            software.dbType = "ODBC";
            data.Software.AddSoftwareRow(software);
            var type = data.SISCentralRequestType.NewSISCentralRequestTypeRow();
            type.sisCentralRequestTypeID = 4;
            type.name = "Roster";
            data.SISCentralRequestType.AddSISCentralRequestTypeRow(type);
            return data;
        }

        // The check-in merges the master's tables into the live settings and keeps them in config.bin;
        // the service reads them back from there when the master is unreachable.
        [Fact]
        public void CheckInUpdateSurvivesConfigBin()
        {
            var live = Settings(5);
            // Each table is cleared before its merge, so live ends up holding only the rows of
            // Settings(6); without the Clear, dataSetID 5 would remain beside 6 and the
            // Assert.Null below would fail.
            foreach (System.Data.DataTable t in Settings(6).Tables)
            {
                live.Tables[t.TableName].Clear();
                live.Merge(t);
            }
            // The MemoryStream plays the part of config.bin: the asserts below run on the
            // deserialized copy, not on live.
            var stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, live);
            stream.Position = 0;
            var data = (dataLinkDataSet)new BinaryFormatter().Deserialize(stream);

            // A table dropped by serialization or by the merge would change this count.
            Assert.Equal(19, data.Tables.Count);
            Assert.Null(data.DataSet.FindBydataSetID(5));
            Assert.Equal("Nightly", data.DataSet.FindBydataSetID(6).ConfigurationRow.name);
            var request = data.SISCentralRequest.ToList().Single();
            Assert.Equal("Nightly", request.DataSourceRow.GetConfigurationRows()[0].name);
            Assert.Equal("ODBC", request.DataSourceRow.SoftwareRow.dbType);
            Assert.Equal("Roster", request.SISCentralRequestTypeRow.name);
            // keys is never set in Settings, so this checks that it reads back as an empty string
            // after the round trip.
            Assert.Equal("", request.keys);
            var schedule = (dataLinkDataSet.ScheduleRow)data.Schedule.Select("dataSetID=6").Single();
            // The schedule's day columns are read by DayOfWeek names, so they must be named
            // "Monday", "Tuesday" and so on; Tuesday was never set and must read false.
            Assert.True((bool)schedule[DayOfWeek.Monday.ToString()]);
            Assert.False((bool)schedule[DayOfWeek.Tuesday.ToString()]);
            Assert.Equal(new TimeSpan(8, 30, 0), schedule.timeToExecute);
        }

        // The data set dialog keeps a Clone as its cancel snapshot; rows made here get keys below zero.
        [Fact]
        public void CloneIsAUsableTypedCopy()
        {
            var data = Settings(5);
            // Clone copies the schema only; data.File staying empty below shows the clone's rows
            // do not reach the original.
            var clone = (dataLinkDataSet)data.Clone();
            var file = clone.File.NewFileRow();
            file.dataSetID = 5;
            clone.File.AddFileRow(file);
            var next = clone.File.NewFileRow();

            Assert.Same(clone, clone.File.DataSet);
            // NewFileRow assigns the key when the row is made: -1 for the row that was added, -2
            // for the next row, which was never added.
            Assert.Equal(-1, file.fileID);
            Assert.Equal(-2, next.fileID);
            Assert.Empty(data.File);
            Assert.Equal(data.Tables.Count, clone.Tables.Count);
        }
    }
}
