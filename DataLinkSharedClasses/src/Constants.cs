/*
 * Parses S3 URLs into a region, bucket and folder, and holds shared file paths, table-name lists
 * and per-database-type field labels. S3LocationInfo reads the host of an "s3" URL as an AWS
 * region system name and splits the path into a bucket and a slash-joined folder. Constants places
 * its files under a DataLink folder in the machine-wide application data directory.
 */
using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;


namespace DataLinkSharedClasses
{
  public class S3LocationInfo
  {
    public const string S3Scheme = "s3";
    public Amazon.RegionEndpoint Region { get; private set; }
    public string Bucket { get; private set; }
    public string Folder { get; private set; }
    public S3LocationInfo(string url)
    {
      Region = null;
      Bucket = null;
      Folder = null;
      var s3UriBuilder = new UriBuilder(url);
      if (s3UriBuilder.Scheme == S3Scheme)
      {
        Region = Amazon.RegionEndpoint.GetBySystemName(s3UriBuilder.Host);
        var pathComponents = s3UriBuilder.Path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        if (pathComponents.Length > 0)
        {
          Bucket = pathComponents[0];
        }
        if (pathComponents.Length > 1)
        {
          Folder = String.Join("/", pathComponents.Skip(1));
        }
      }
    }

    /// <summary>
    /// Uses the same scheme test as the constructor, so it returns true exactly when the
    /// constructor would set Region. A string that UriBuilder cannot parse throws rather than
    /// returning false.
    /// </summary>
    public static bool IsS3Url(string url)
    {
      var s3UriBuilder = new UriBuilder(url);
      return s3UriBuilder.Scheme == S3Scheme;
    }
  }
  public class Constants
  {
		public const string masterCheckInLocation = @"checkin/";
		public const string masterCredentialsLocation = @"checkin/creds/";

		public const int customQueryClassID = -1;
		public const int allQueryClassID = 1;

		public const bool isDev = false;
		/// <summary>
		/// This field is static but not readonly, and the paths below are computed from it once,
		/// when the type is initialized. Reassigning it later does not move those files.
		/// </summary>
		public static string baseSavePath = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DataLink");
		public static string oldConfigFilePath = Path.Combine(baseSavePath, "plxconfig.ini");
		public static string dataSourcesSavePath = Path.Combine(baseSavePath, "DS.bin");
		public static string proxySavePath = Path.Combine(baseSavePath, "proxySettings.bin");
		public static string configFilePath = Path.Combine(baseSavePath, "config.bin");
		/// <summary>
		/// The log sits in a "logs" subfolder, joined with a Windows backslash inside the string
		/// rather than through Path.Combine.
		/// </summary>
		public static string logFilePath = Path.Combine(baseSavePath, @"logs\log.txt");
    public static string certLocation = Path.Combine(baseSavePath, "DataLinkSigned.cer");
		
		/// <summary>
		/// These two lists are mutable statics shared by every caller, so any change to them is
		/// seen program-wide.
		/// </summary>
		public static List<string> generalsTables = new List<string> { "Query", "Software", "QueryClass", "Credentials", "LiveStandardQueries", "LiveDataType", "SISCentralRequestType", "SISCentralQuery" };
		public static List<string> specificsTables = new List<string> { "Configuration", "DataSource", "UploadSetting", "DataSourceOption", "DataSet", "CustomerQuery", "AlarmEmail", "DataSetQueryList", "File", "Schedule", "LiveUserQueries", "SISCentralRequest" };

		/// <summary>
		/// Maps a database type name to its ordered field labels. The label count varies by type,
		/// from six for the server databases down to one for VisualFoxPro, so callers cannot assume
		/// a fixed length. The dictionary reference is readonly, but its contents are not.
		/// </summary>
		public static readonly Dictionary<string, List<string>> dbTypeLabels = new Dictionary<string, List<string> > {
				{ "MSSQL", new List<string>() { "Server", "DB Name", "User name", "Password", "Port Number", "Timeout" } },
				{ "MySQL", new List<string>() { "Server", "DB Name", "User name", "Password", "Port Number", "Timeout" } },
        { "DB2", new List<string>() { "Server", "DB Name", "User name", "Password", "Port Number", "Timeout" } },
        { "Oracle", new List<string>() { "Server", "DB Name", "User name", "Password", "Port Number", "Timeout" } },
        { "SQLAnywhere", new List<string>() { "Server", "DB Name", "User name", "Password", "Port Number", "Timeout" } },
        { "Access", new List<string>() { "DB File", "MDW File", "User name", "Password" } },
        { "Illuminate", new List<string>() { "URL", "Cons. Key", "Cons. Secret", "User Key", "User Secret", "Parameters" } },
        { "SchoolLoop", new List<string>() { "URL", "User name", "Password" } },
        { "InformationNow-API", new List<string>() { "URL", "User name", "Password" } },
        { "VendorLink", new List<string>() { "URL", "Client ID", "Client Secret", "District" } },
        { "NCWise", new List<string>() { "User name", "Password", "DB Name" } },
        { "ODBC", new List<string>() { "ODBC Name", "User name", "Password" } },
        { "eSchoolData", new List<string>() { "URL", "Client ID", "Client Secret" } },
        { "PowerSchool-API", new List<string>() { "URL", "Client ID", "Client Secret" } },
        { "eSchoolPlus-API", new List<string>() { "URL", "Client ID", "Client Secret" } },
        { "Ed-Fi", new List<string>() { "URL", "App Key", "App Secret" } },
        { "Learn", new List<string>() { "URL", "Client ID", "Client Secret" } },
        { "ClassLink", new List<string>() { "URL", "Client ID", "Client Secret" } },
        { "OneRoster", new List<string>() { "URL", "Username", "Password" } },
        { "VisualFoxPro", new List<string>() { "DB File" } }
			};

    //preview file name formats
    public const string FileNameFormatDefault = "Default";
    public const string FileNameFormatDelimited = "Delimited";
    /// <summary>
    /// The delimiter is a single dot.
    /// </summary>
    public const string FileNameDelimiter = ".";
  }
}
