using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DataLink.Tests
{
    /// <summary>Delivery of a data set run per its configuration's upload setting (state.json: s3://us-east-1/datalink-uploads/...),
    /// to the S3 stand-in that ServiceTests starts for every test at AWS_ENDPOINT_URL_S3.</summary>
    public partial class ServiceTests
    {
        [Fact]
        public void ScheduledRun_DeliversEveryFileToTheS3BucketFolder()
        {
            AwayFromTheMinutesEnd();
            Schedule(120, DateTime.Now);
            Directory.CreateDirectory(Path.Combine(folder, "shared"));
            File.WriteAllText(Path.Combine(folder, "shared", "extra.txt"), "extra");
            DataSet(120)["datasetfiles"] = new JArray(new JObject { ["id"] = 123, ["dataPath"] = Path.Combine(folder, "shared") });
            Start();
            Call("checkIn");

            Call("checkTime_Elapsed", null, null);
            WaitForRuns();

            var bucketFolder = Path.Combine(folder, "s3", "datalink-uploads", "district");
            Assert.Equal(new[] { "courses.csv", "extra.txt", "students.csv" }, Directory.GetFiles(bucketFolder).Select(Path.GetFileName).OrderBy(n => n));
            foreach (var name in Files("Nightly", "Rostering"))
                Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "Nightly", "Rostering", name)), File.ReadAllBytes(Path.Combine(bucketFolder, name)));
        }

        [Fact]
        public void NonS3UploadSetting_KeepsTheFilesLocal()
        {
            state["uploadConfigs"][0]["host"] = "ftp://files.example/district";
            Start();

            RunDataSets(120);

            Assert.Equal(new[] { "courses.csv", "students.csv" }, Files("Nightly", "Rostering"));
            Assert.False(Directory.Exists(Path.Combine(folder, "s3")));
        }
    }
}
