using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DataLink.Tests
{
    /// <summary>Delivery of a data set run per its configuration's upload setting (state.json: s3://us-east-1/datalink-uploads/...),
    /// to the S3 stand-in that ServiceTests starts for every test at AWS_ENDPOINT_URL_S3; the scheduled run's test checks
    /// the S3 delivery.</summary>
    public partial class ServiceTests
    {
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
