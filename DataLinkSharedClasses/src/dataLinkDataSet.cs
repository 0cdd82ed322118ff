/*
 * Holds a set of settings as nineteen ADO.NET tables, each with its own table class and row class.
 * Both constructors call InitClass, which adds every table through AddTable and then links pairs
 * of tables through Relate. Tables, relations and columns are all found again by their string
 * names, so a name in InitClass must match the name used by the accessor properties, by Relate and
 * by the row members that reach parents or children. Each table class makes its own row class
 * through NewRowFromBuilder, and each row class maps its columns onto properties, using TypedRow
 * for strings and for moving between related rows.
 */
using System;
using System.Data;
using System.Runtime.Serialization;

namespace DataLinkSharedClasses
{
    /// <summary>
    /// The typed DataSet holding all settings from the master; kept in config.bin with a BinaryFormatter.
    /// Relations create no constraints, since child rows are often added before their parents.
    /// Keys made here count down from -1, so they cannot clash with the master's ids.
    /// </summary>
    [Serializable]
    public class dataLinkDataSet : System.Data.DataSet
    {
        /// <summary>
        /// Short aliases for the column types, so that each AddTable call fits the whole schema of
        /// a table on one line.
        /// </summary>
        private static readonly Type I = typeof(int), S = typeof(string), B = typeof(bool), T = typeof(TimeSpan);
        /// <summary>
        /// None gives a table no primary key, so its rows cannot be looked up with Rows.Find. Given
        /// makes the first column the key, and the caller supplies its values. Auto does the same
        /// but also fills the key in when a row is added.
        /// </summary>
        private enum Key { None, Given, Auto }

        public dataLinkDataSet()
        {
            // Builds the empty schema, so the typed accessors below find their tables on a newly
            // made set.
            InitClass();
        }

        // The schema is built here, so only the rows are read back from the serialized data.
        protected dataLinkDataSet(SerializationInfo info, StreamingContext context) : base(info, context, false)
        {
            InitClass();
            // Runs after InitClass, so the tables and columns it fills already exist as the typed
            // classes and are not plain DataTables.
            GetSerializationData(info, context);
        }

        /// <summary>
        /// Each accessor looks its table up by name on every call and casts it. It gives null if no
        /// table has that name. It throws InvalidCastException if a table with that name is not the
        /// typed class, for example one added under that name by other code.
        /// </summary>
        public SoftwareDataTable Software => (SoftwareDataTable)Tables["Software"];
        public LiveStandardQueriesDataTable LiveStandardQueries => (LiveStandardQueriesDataTable)Tables["LiveStandardQueries"];
        public SISCentralRequestDataTable SISCentralRequest => (SISCentralRequestDataTable)Tables["SISCentralRequest"];
        public SISCentralRequestTypeDataTable SISCentralRequestType => (SISCentralRequestTypeDataTable)Tables["SISCentralRequestType"];
        public SISCentralQueryDataTable SISCentralQuery => (SISCentralQueryDataTable)Tables["SISCentralQuery"];
        public QueryDataTable Query => (QueryDataTable)Tables["Query"];
        public QueryClassDataTable QueryClass => (QueryClassDataTable)Tables["QueryClass"];
        public CredentialsDataTable Credentials => (CredentialsDataTable)Tables["Credentials"];
        public DataSourceDataTable DataSource => (DataSourceDataTable)Tables["DataSource"];
        public ConfigurationDataTable Configuration => (ConfigurationDataTable)Tables["Configuration"];
        public UploadSettingDataTable UploadSetting => (UploadSettingDataTable)Tables["UploadSetting"];
        public DataSourceOptionDataTable DataSourceOption => (DataSourceOptionDataTable)Tables["DataSourceOption"];
        public DataSetDataTable DataSet => (DataSetDataTable)Tables["DataSet"];
        public CustomerQueryDataTable CustomerQuery => (CustomerQueryDataTable)Tables["CustomerQuery"];
        public AlarmEmailDataTable AlarmEmail => (AlarmEmailDataTable)Tables["AlarmEmail"];
        public DataSetQueryListDataTable DataSetQueryList => (DataSetQueryListDataTable)Tables["DataSetQueryList"];
        public FileDataTable File => (FileDataTable)Tables["File"];
        public ScheduleDataTable Schedule => (ScheduleDataTable)Tables["Schedule"];
        public LiveUserQueriesDataTable LiveUserQueries => (LiveUserQueriesDataTable)Tables["LiveUserQueries"];

        private void InitClass()
        {
            // DataSetName is the root element name the DataSet uses when it is written as XML.
            DataSetName = "dataLinkDataSet";
            // Calls to Relate below look these tables up by name, so every table must be added
            // here before InitClass reaches the relations.
            AddTable(new SoftwareDataTable(), "Software", Key.Given, ("softwareID", I), ("name", S), ("dbType", S));
            AddTable(new LiveStandardQueriesDataTable(), "LiveStandardQueries", Key.Given, ("liveStandardQueryID", I), ("softwareID", I), ("name", S), ("query", S), ("liveDataTypeID", I));
            // Key.None means SISCentralRequest rows need no unique value, so two identical
            // requests can sit side by side. Its table class has no Find method, because Rows.Find
            // throws when a table has no primary key.
            AddTable(new SISCentralRequestDataTable(), "SISCentralRequest", Key.None, ("dataSourceID", I), ("sisCentralRequestTypeID", I), ("keys", S), ("resultID", S), ("returnUrl", S));
            AddTable(new SISCentralRequestTypeDataTable(), "SISCentralRequestType", Key.Given, ("sisCentralRequestTypeID", I), ("name", S));
            AddTable(new SISCentralQueryDataTable(), "SISCentralQuery", Key.Given, ("sisCentralQueryID", I), ("sisCentralRequestTypeID", I), ("softwareID", I), ("name", S), ("query", S));
            AddTable(new QueryDataTable(), "Query", Key.Given, ("queryID", I), ("softwareID", I), ("name", S), ("value", S), ("queryClassID", I));
            AddTable(new QueryClassDataTable(), "QueryClass", Key.Given, ("queryClassID", I), ("name", S));
            AddTable(new CredentialsDataTable(), "Credentials", Key.Given, ("credentialID", I), ("login", S), ("password", S), ("url", S));
            AddTable(new DataSourceDataTable(), "DataSource", Key.Given, ("dataSourceID", I), ("name", S), ("softwareID", I), ("useWindowsAuthentication", B), ("useODBC", B), ("liveEnabled", B), ("sisCentralEnabled", B));
            AddTable(new ConfigurationDataTable(), "Configuration", Key.Given, ("configurationID", I), ("dataSourceID", I), ("name", S), ("runAsDomain", S), ("runAsUser", S), ("runAsPass", S), ("uploadSettingID", I));
            AddTable(new UploadSettingDataTable(), "UploadSetting", Key.Given, ("uploadSettingID", I), ("name", S), ("transferType", S), ("credentialID", I), ("fileNameFormat", S));
            // The Auto tables are the ones whose rows are made locally, not copied with a key from
            // elsewhere. New rows get their key values from the seed and step that AddTable sets.
            AddTable(new DataSourceOptionDataTable(), "DataSourceOption", Key.Auto, ("dataSourceOptionID", I), ("dataSourceID", I), ("name", S), ("value", S));
            AddTable(new DataSetDataTable(), "DataSet", Key.Auto, ("dataSetID", I), ("configurationID", I), ("name", S), ("queryClassID", I));
            AddTable(new CustomerQueryDataTable(), "CustomerQuery", Key.Auto, ("customerQueryID", I), ("dataSetID", I), ("name", S), ("value", S));
            AddTable(new AlarmEmailDataTable(), "AlarmEmail", Key.Given, ("alarmEmailID", I), ("configurationID", I), ("emailAddress", S));
            AddTable(new DataSetQueryListDataTable(), "DataSetQueryList", Key.Auto, ("dataSetQueryListID", I), ("dataSetID", I), ("queryID", I));
            AddTable(new FileDataTable(), "File", Key.Auto, ("fileID", I), ("dataSetID", I), ("dataPath", S));
            // Column order fixes the indexes the loop below relies on: scheduleID is 0, dataSetID
            // is 1, monday to sunday are 2 to 8, and timeToExecute is 9.
            AddTable(new ScheduleDataTable(), "Schedule", Key.Given, ("scheduleID", I), ("dataSetID", I), ("monday", B), ("tuesday", B), ("wednesday", B), ("thursday", B), ("friday", B), ("saturday", B), ("sunday", B), ("timeToExecute", T));
            AddTable(new LiveUserQueriesDataTable(), "LiveUserQueries", Key.Given, ("liveUserQueryID", I), ("dataSourceID", I), ("name", S), ("query", S), ("liveDataTypeID", I));
            // The loop covers indexes 2 through 8, exactly the seven weekday columns. It changes
            // neither the two ID columns nor timeToExecute.
            for (int i = 2; i < 9; i++)
            {
                // ScheduleRow's bool getters cast directly, and a DBNull cell would throw there.
                // Forbidding null, together with a default of false, makes an unset day read as
                // false.
                Schedule.Columns[i].AllowDBNull = false;
                // A row made by NewScheduleRow starts with every day false, so the caller only
                // sets the days that run. timeToExecute gets no default, so reading it before it
                // is set throws InvalidCastException.
                Schedule.Columns[i].DefaultValue = false;
            }

            // Each call names its relation parent_child, here "DataSource_SISCentralRequest".
            // These are the strings the row classes pass to Parent and Children, so renaming a
            // table changes the relation name too.
            Relate("DataSource", "SISCentralRequest", "dataSourceID");
            Relate("SISCentralRequestType", "SISCentralRequest", "sisCentralRequestTypeID");
            Relate("DataSource", "Configuration", "dataSourceID");
            Relate("Software", "DataSource", "softwareID");
            Relate("Software", "SISCentralQuery", "softwareID");
            Relate("Software", "LiveStandardQueries", "softwareID");
            // This relation is what lets DataSetRow.ConfigurationRow reach the Configuration row
            // whose configurationID matches its own.
            Relate("Configuration", "DataSet", "configurationID");
            Relate("DataSource", "DataSourceOption", "dataSourceID");
            // Links by queryID, so DataSetQueryListRow.QueryRow finds the Query row whose queryID
            // matches. If no Query row has that id, it gives null.
            Relate("Query", "DataSetQueryList", "queryID");
        }

        // The first column is the key.
        private void AddTable(DataTable table, string name, Key key, params (string name, Type type)[] columns)
        {
            // The name has to be set before Tables.Add, because the accessors and Relate look the
            // table up by this name.
            table.TableName = name;
            // Columns are added in the order of the tuples, so the first tuple becomes column 0,
            // which is the key column.
            foreach (var column in columns)
                table.Columns.Add(column.name, column.type);
            if (key != Key.None)
                table.PrimaryKey = new[] { table.Columns[0] };
            if (key == Key.Auto)
            {
                // AutoIncrement only fills the key when the row does not already have one. A row
                // made through a table's New method gets its value as soon as it is created.
                table.Columns[0].AutoIncrement = true;
                table.Columns[0].AutoIncrementSeed = -1;
                // With a seed of -1 and a step of -1, three rows made one after another in an
                // empty DataSourceOption table get -1, -2 and -3.
                table.Columns[0].AutoIncrementStep = -1;
            }
            // The table is added only after it has its columns and key, so the DataSet never holds
            // a half-built table.
            Tables.Add(table);
        }

        private void Relate(string parent, string child, string column)
        {
            // Both tables must already be in Tables; otherwise Tables[parent] or Tables[child] is
            // null and this throws. The column must have the same name in parent and child. For
            // example, Relate("Software", "DataSource", "softwareID") pairs Software.softwareID
            // with DataSource.softwareID under the name "Software_DataSource".
            Relations.Add(new DataRelation(parent + "_" + child, Tables[parent].Columns[column], Tables[child].Columns[column], false));
        }

        [Serializable]
        public abstract class TypedTable<TRow> : TypedTableBase<TRow> where TRow : DataRow
        {
            /// <summary>
            /// TypedTableBase asks for this row type. It must match the class that
            /// NewRowFromBuilder returns in each table class.
            /// </summary>
            protected override Type GetRowType() => typeof(TRow);
            /// <summary>
            /// NewRow calls the table's NewRowFromBuilder override, so the cast always gets the
            /// typed row. The row stays detached until an Add method puts it in the table.
            /// </summary>
            protected TRow New() => (TRow)NewRow();
            /// <summary>
            /// Rows.Find searches the primary key, so this only works on tables added with
            /// Key.Given or Key.Auto. It gives null when no row has that key, and the cast passes
            /// the null through.
            /// </summary>
            protected TRow Find(int key) => (TRow)Rows.Find(key);
        }

        public abstract class TypedRow : DataRow
        {
            protected TypedRow(DataRowBuilder builder) : base(builder) { }
            // A string never set reads as "".
            protected string Text(string column) => IsNull(column) ? "" : (string)this[column];
            /// <summary>
            /// GetParentRow gives null when no parent row has a matching key. Because relations
            /// here make no constraints, a child can hold an id with no parent, so callers must
            /// check for null.
            /// </summary>
            protected TRow Parent<TRow>(string relation) where TRow : DataRow => (TRow)GetParentRow(relation);
            /// <summary>
            /// Gives an empty array when no child row matches, never null. The order is whatever
            /// GetChildRows returns.
            /// </summary>
            protected TRow[] Children<TRow>(string relation) where TRow : DataRow => Array.ConvertAll(GetChildRows(relation), r => (TRow)r);
        }

        public class SoftwareDataTable : TypedTable<SoftwareRow>
        {
            /// <summary>
            /// This override is what makes NewRow build a SoftwareRow and not a plain DataRow.
            /// Every table class below follows the same pattern with its own row class.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new SoftwareRow(builder);
            public SoftwareRow NewSoftwareRow() => New();
            /// <summary>
            /// Rows.Add enforces the primary key, so adding a second row with the same softwareID
            /// throws ConstraintException.
            /// </summary>
            public void AddSoftwareRow(SoftwareRow row) => Rows.Add(row);
        }

        public class SoftwareRow : TypedRow
        {
            internal SoftwareRow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// Int, bool and TimeSpan getters cast the cell directly, unlike the string getters.
            /// Reading a column that was never set throws InvalidCastException, because the cell
            /// holds DBNull.
            /// </summary>
            public int softwareID { get => (int)this["softwareID"]; set => this["softwareID"] = value; }
            public string name { get => Text("name"); set => this["name"] = value; }
            public string dbType { get => Text("dbType"); set => this["dbType"] = value; }
            /// <summary>
            /// Gives the LiveStandardQueries rows whose softwareID equals this row's softwareID,
            /// through the relation named in InitClass.
            /// </summary>
            public LiveStandardQueriesRow[] GetLiveStandardQueriesRows() => Children<LiveStandardQueriesRow>("Software_LiveStandardQueries");
        }

        public class LiveStandardQueriesDataTable : TypedTable<LiveStandardQueriesRow>
        {
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new LiveStandardQueriesRow(builder);
            public LiveStandardQueriesRow NewLiveStandardQueriesRow() => New();
            public void AddLiveStandardQueriesRow(LiveStandardQueriesRow row) => Rows.Add(row);
        }

        public class LiveStandardQueriesRow : TypedRow
        {
            internal LiveStandardQueriesRow(DataRowBuilder builder) : base(builder) { }
            public int liveStandardQueryID { get => (int)this["liveStandardQueryID"]; set => this["liveStandardQueryID"] = value; }
            public int softwareID { get => (int)this["softwareID"]; set => this["softwareID"] = value; }
            public string name { get => Text("name"); set => this["name"] = value; }
            public string query { get => Text("query"); set => this["query"] = value; }
            public int liveDataTypeID { get => (int)this["liveDataTypeID"]; set => this["liveDataTypeID"] = value; }
        }

        public class SISCentralRequestDataTable : TypedTable<SISCentralRequestRow>
        {
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new SISCentralRequestRow(builder);
            public SISCentralRequestRow NewSISCentralRequestRow() => New();
            public void AddSISCentralRequestRow(SISCentralRequestRow row) => Rows.Add(row);
        }

        public class SISCentralRequestRow : TypedRow
        {
            internal SISCentralRequestRow(DataRowBuilder builder) : base(builder) { }
            public int dataSourceID { get => (int)this["dataSourceID"]; set => this["dataSourceID"] = value; }
            public int sisCentralRequestTypeID { get => (int)this["sisCentralRequestTypeID"]; set => this["sisCentralRequestTypeID"] = value; }
            public string keys { get => Text("keys"); set => this["keys"] = value; }
            public string resultID { get => Text("resultID"); set => this["resultID"] = value; }
            public string returnUrl { get => Text("returnUrl"); set => this["returnUrl"] = value; }
            /// <summary>
            /// Both parents are found by matching ids, through the DataSource and
            /// SISCentralRequestType relations. Either one is null when no row in that table has
            /// the id.
            /// </summary>
            public DataSourceRow DataSourceRow => Parent<DataSourceRow>("DataSource_SISCentralRequest");
            public SISCentralRequestTypeRow SISCentralRequestTypeRow => Parent<SISCentralRequestTypeRow>("SISCentralRequestType_SISCentralRequest");
        }

        public class SISCentralRequestTypeDataTable : TypedTable<SISCentralRequestTypeRow>
        {
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new SISCentralRequestTypeRow(builder);
            public SISCentralRequestTypeRow NewSISCentralRequestTypeRow() => New();
            public void AddSISCentralRequestTypeRow(SISCentralRequestTypeRow row) => Rows.Add(row);
        }

        public class SISCentralRequestTypeRow : TypedRow
        {
            internal SISCentralRequestTypeRow(DataRowBuilder builder) : base(builder) { }
            public int sisCentralRequestTypeID { get => (int)this["sisCentralRequestTypeID"]; set => this["sisCentralRequestTypeID"] = value; }
            public string name { get => Text("name"); set => this["name"] = value; }
        }

        public class SISCentralQueryDataTable : TypedTable<SISCentralQueryRow>
        {
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new SISCentralQueryRow(builder);
            public SISCentralQueryRow NewSISCentralQueryRow() => New();
            public void AddSISCentralQueryRow(SISCentralQueryRow row) => Rows.Add(row);
        }

        public class SISCentralQueryRow : TypedRow
        {
            internal SISCentralQueryRow(DataRowBuilder builder) : base(builder) { }
            public int sisCentralQueryID { get => (int)this["sisCentralQueryID"]; set => this["sisCentralQueryID"] = value; }
            public int sisCentralRequestTypeID { get => (int)this["sisCentralRequestTypeID"]; set => this["sisCentralRequestTypeID"] = value; }
            public int softwareID { get => (int)this["softwareID"]; set => this["softwareID"] = value; }
            public string name { get => Text("name"); set => this["name"] = value; }
            public string query { get => Text("query"); set => this["query"] = value; }
            /// <summary>
            /// Gives null when no Software row has this row's softwareID. No relation in InitClass
            /// links sisCentralRequestTypeID, so that id is compared by value only.
            /// </summary>
            public SoftwareRow SoftwareRow => Parent<SoftwareRow>("Software_SISCentralQuery");
        }

        public class QueryDataTable : TypedTable<QueryRow>
        {
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new QueryRow(builder);
            public QueryRow NewQueryRow() => New();
            public void AddQueryRow(QueryRow row) => Rows.Add(row);
        }

        public class QueryRow : TypedRow
        {
            internal QueryRow(DataRowBuilder builder) : base(builder) { }
            public int queryID { get => (int)this["queryID"]; set => this["queryID"] = value; }
            public int softwareID { get => (int)this["softwareID"]; set => this["softwareID"] = value; }
            public string name { get => Text("name"); set => this["name"] = value; }
            public string value { get => Text("value"); set => this["value"] = value; }
            public int queryClassID { get => (int)this["queryClassID"]; set => this["queryClassID"] = value; }
        }

        public class QueryClassDataTable : TypedTable<QueryClassRow>
        {
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new QueryClassRow(builder);
            public QueryClassRow NewQueryClassRow() => New();
            public void AddQueryClassRow(QueryClassRow row) => Rows.Add(row);
            /// <summary>
            /// Gives null when no QueryClass row has this id. DataSetRow.queryClassID and
            /// QueryRow.queryClassID point here by value; no relation links them.
            /// </summary>
            public QueryClassRow FindByqueryClassID(int queryClassID) => Find(queryClassID);
        }

        public class QueryClassRow : TypedRow
        {
            internal QueryClassRow(DataRowBuilder builder) : base(builder) { }
            public int queryClassID { get => (int)this["queryClassID"]; set => this["queryClassID"] = value; }
            public string name { get => Text("name"); set => this["name"] = value; }
        }

        public class CredentialsDataTable : TypedTable<CredentialsRow>
        {
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new CredentialsRow(builder);
            public CredentialsRow NewCredentialsRow() => New();
            public void AddCredentialsRow(CredentialsRow row) => Rows.Add(row);
        }

        public class CredentialsRow : TypedRow
        {
            internal CredentialsRow(DataRowBuilder builder) : base(builder) { }
            public int credentialID { get => (int)this["credentialID"]; set => this["credentialID"] = value; }
            public string login { get => Text("login"); set => this["login"] = value; }
            public string password { get => Text("password"); set => this["password"] = value; }
            public string url { get => Text("url"); set => this["url"] = value; }
        }

        public class DataSourceDataTable : TypedTable<DataSourceRow>
        {
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new DataSourceRow(builder);
            public DataSourceRow NewDataSourceRow() => New();
            public void AddDataSourceRow(DataSourceRow row) => Rows.Add(row);
            /// <summary>
            /// Gives null when no DataSource row has this id.
            /// </summary>
            public DataSourceRow FindBydataSourceID(int dataSourceID) => Find(dataSourceID);
        }

        public class DataSourceRow : TypedRow
        {
            internal DataSourceRow(DataRowBuilder builder) : base(builder) { }
            public int dataSourceID { get => (int)this["dataSourceID"]; set => this["dataSourceID"] = value; }
            public string name { get => Text("name"); set => this["name"] = value; }
            public int softwareID { get => (int)this["softwareID"]; set => this["softwareID"] = value; }
            public bool useWindowsAuthentication { get => (bool)this["useWindowsAuthentication"]; set => this["useWindowsAuthentication"] = value; }
            public bool useODBC { get => (bool)this["useODBC"]; set => this["useODBC"] = value; }
            public bool liveEnabled { get => (bool)this["liveEnabled"]; set => this["liveEnabled"] = value; }
            public bool sisCentralEnabled { get => (bool)this["sisCentralEnabled"]; set => this["sisCentralEnabled"] = value; }
            /// <summary>
            /// Goes through "Software_DataSource" and gives null if no Software row has this row's
            /// softwareID.
            /// </summary>
            public SoftwareRow SoftwareRow => Parent<SoftwareRow>("Software_DataSource");
            /// <summary>
            /// Gives the Configuration rows whose dataSourceID equals this row's id, or an empty
            /// array if there are none.
            /// </summary>
            public ConfigurationRow[] GetConfigurationRows() => Children<ConfigurationRow>("DataSource_Configuration");
        }

        public class ConfigurationDataTable : TypedTable<ConfigurationRow>
        {
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new ConfigurationRow(builder);
            public ConfigurationRow NewConfigurationRow() => New();
            public void AddConfigurationRow(ConfigurationRow row) => Rows.Add(row);
        }

        public class ConfigurationRow : TypedRow
        {
            internal ConfigurationRow(DataRowBuilder builder) : base(builder) { }
            public int configurationID { get => (int)this["configurationID"]; set => this["configurationID"] = value; }
            public int dataSourceID { get => (int)this["dataSourceID"]; set => this["dataSourceID"] = value; }
            public string name { get => Text("name"); set => this["name"] = value; }
            public string runAsDomain { get => Text("runAsDomain"); set => this["runAsDomain"] = value; }
            public string runAsUser { get => Text("runAsUser"); set => this["runAsUser"] = value; }
            public string runAsPass { get => Text("runAsPass"); set => this["runAsPass"] = value; }
            /// <summary>
            /// uploadSettingID is taken in InitClass with no relation, so its UploadSetting row has
            /// to be found by matching the id.
            /// </summary>
            public int uploadSettingID { get => (int)this["uploadSettingID"]; set => this["uploadSettingID"] = value; }
        }

        public class UploadSettingDataTable : TypedTable<UploadSettingRow>
        {
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new UploadSettingRow(builder);
            public UploadSettingRow NewUploadSettingRow() => New();
            public void AddUploadSettingRow(UploadSettingRow row) => Rows.Add(row);
        }

        public class UploadSettingRow : TypedRow
        {
            internal UploadSettingRow(DataRowBuilder builder) : base(builder) { }
            public int uploadSettingID { get => (int)this["uploadSettingID"]; set => this["uploadSettingID"] = value; }
            public string name { get => Text("name"); set => this["name"] = value; }
            public string transferType { get => Text("transferType"); set => this["transferType"] = value; }
            /// <summary>
            /// credentialID has no relation either, so its Credentials row is found by comparing
            /// ids.
            /// </summary>
            public int credentialID { get => (int)this["credentialID"]; set => this["credentialID"] = value; }
            public string fileNameFormat { get => Text("fileNameFormat"); set => this["fileNameFormat"] = value; }
        }

        public class DataSourceOptionDataTable : TypedTable<DataSourceOptionRow>
        {
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new DataSourceOptionRow(builder);
            public DataSourceOptionRow NewDataSourceOptionRow() => New();
            public void AddDataSourceOptionRow(DataSourceOptionRow row) => Rows.Add(row);
        }

        public class DataSourceOptionRow : TypedRow
        {
            internal DataSourceOptionRow(DataRowBuilder builder) : base(builder) { }
            public int dataSourceOptionID { get => (int)this["dataSourceOptionID"]; set => this["dataSourceOptionID"] = value; }
            public int dataSourceID { get => (int)this["dataSourceID"]; set => this["dataSourceID"] = value; }
            public string name { get => Text("name"); set => this["name"] = value; }
            public string value { get => Text("value"); set => this["value"] = value; }
            public DataSourceRow DataSourceRow
            {
                get => Parent<DataSourceRow>("DataSource_DataSourceOption");
                // SetParentRow copies the parent's dataSourceID into this row's dataSourceID
                // column, so the getter finds that parent afterward.
                set => SetParentRow(value, Table.ParentRelations["DataSource_DataSourceOption"]);
            }
        }

        public class DataSetDataTable : TypedTable<DataSetRow>
        {
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new DataSetRow(builder);
            public DataSetRow NewDataSetRow() => New();
            public void AddDataSetRow(DataSetRow row) => Rows.Add(row);
            public DataSetRow FindBydataSetID(int dataSetID) => Find(dataSetID);
        }

        public class DataSetRow : TypedRow
        {
            internal DataSetRow(DataRowBuilder builder) : base(builder) { }
            public int dataSetID { get => (int)this["dataSetID"]; set => this["dataSetID"] = value; }
            public int configurationID { get => (int)this["configurationID"]; set => this["configurationID"] = value; }
            public string name { get => Text("name"); set => this["name"] = value; }
            public int queryClassID { get => (int)this["queryClassID"]; set => this["queryClassID"] = value; }
            /// <summary>
            /// Gives null when no Configuration row has this row's configurationID.
            /// </summary>
            public ConfigurationRow ConfigurationRow => Parent<ConfigurationRow>("Configuration_DataSet");
        }

        public class CustomerQueryDataTable : TypedTable<CustomerQueryRow>
        {
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new CustomerQueryRow(builder);
            public CustomerQueryRow NewCustomerQueryRow() => New();
            public void AddCustomerQueryRow(CustomerQueryRow row) => Rows.Add(row);
            /// <summary>
            /// Rows.Remove takes the row out of the table at once; it does not mark it Deleted. No
            /// deleted version is left behind for change tracking.
            /// </summary>
            public void RemoveCustomerQueryRow(CustomerQueryRow row) => Rows.Remove(row);
            /// <summary>
            /// The key of this Auto table is negative for rows made here, so the caller passes the
            /// negative id the row was given.
            /// </summary>
            public CustomerQueryRow FindBycustomerQueryID(int customerQueryID) => Find(customerQueryID);
        }

        public class CustomerQueryRow : TypedRow
        {
            internal CustomerQueryRow(DataRowBuilder builder) : base(builder) { }
            public int customerQueryID { get => (int)this["customerQueryID"]; set => this["customerQueryID"] = value; }
            public int dataSetID { get => (int)this["dataSetID"]; set => this["dataSetID"] = value; }
            public string name { get => Text("name"); set => this["name"] = value; }
            public string value { get => Text("value"); set => this["value"] = value; }
        }

        public class AlarmEmailDataTable : TypedTable<AlarmEmailRow>
        {
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new AlarmEmailRow(builder);
            public AlarmEmailRow NewAlarmEmailRow() => New();
            public void AddAlarmEmailRow(AlarmEmailRow row) => Rows.Add(row);
        }

        public class AlarmEmailRow : TypedRow
        {
            internal AlarmEmailRow(DataRowBuilder builder) : base(builder) { }
            public int alarmEmailID { get => (int)this["alarmEmailID"]; set => this["alarmEmailID"] = value; }
            /// <summary>
            /// configurationID has no relation in InitClass, so alarm rows for a configuration are
            /// found by comparing ids.
            /// </summary>
            public int configurationID { get => (int)this["configurationID"]; set => this["configurationID"] = value; }
            public string emailAddress { get => Text("emailAddress"); set => this["emailAddress"] = value; }
        }

        public class DataSetQueryListDataTable : TypedTable<DataSetQueryListRow>
        {
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new DataSetQueryListRow(builder);
            public DataSetQueryListRow NewDataSetQueryListRow() => New();
            public void AddDataSetQueryListRow(DataSetQueryListRow row) => Rows.Add(row);
            /// <summary>
            /// Like RemoveCustomerQueryRow, this removes the row from the collection at once, with
            /// no Deleted state left behind.
            /// </summary>
            public void RemoveDataSetQueryListRow(DataSetQueryListRow row) => Rows.Remove(row);
            public DataSetQueryListRow FindBydataSetQueryListID(int dataSetQueryListID) => Find(dataSetQueryListID);
        }

        public class DataSetQueryListRow : TypedRow
        {
            internal DataSetQueryListRow(DataRowBuilder builder) : base(builder) { }
            public int dataSetQueryListID { get => (int)this["dataSetQueryListID"]; set => this["dataSetQueryListID"] = value; }
            public int dataSetID { get => (int)this["dataSetID"]; set => this["dataSetID"] = value; }
            public int queryID { get => (int)this["queryID"]; set => this["queryID"] = value; }
            public QueryRow QueryRow => Parent<QueryRow>("Query_DataSetQueryList");
        }

        public class FileDataTable : TypedTable<FileRow>
        {
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new FileRow(builder);
            public FileRow NewFileRow() => New();
            public void AddFileRow(FileRow row) => Rows.Add(row);
        }

        public class FileRow : TypedRow
        {
            internal FileRow(DataRowBuilder builder) : base(builder) { }
            public int fileID { get => (int)this["fileID"]; set => this["fileID"] = value; }
            /// <summary>
            /// dataSetID has no relation in InitClass, so the files of a data set are found by
            /// comparing ids.
            /// </summary>
            public int dataSetID { get => (int)this["dataSetID"]; set => this["dataSetID"] = value; }
            public string dataPath { get => Text("dataPath"); set => this["dataPath"] = value; }
        }

        public class ScheduleDataTable : TypedTable<ScheduleRow>
        {
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new ScheduleRow(builder);
            public ScheduleRow NewScheduleRow() => New();
            public void AddScheduleRow(ScheduleRow row) => Rows.Add(row);
        }

        public class ScheduleRow : TypedRow
        {
            internal ScheduleRow(DataRowBuilder builder) : base(builder) { }
            public int scheduleID { get => (int)this["scheduleID"]; set => this["scheduleID"] = value; }
            public int dataSetID { get => (int)this["dataSetID"]; set => this["dataSetID"] = value; }
            public bool monday { get => (bool)this["monday"]; set => this["monday"] = value; }
            public bool tuesday { get => (bool)this["tuesday"]; set => this["tuesday"] = value; }
            public bool wednesday { get => (bool)this["wednesday"]; set => this["wednesday"] = value; }
            public bool thursday { get => (bool)this["thursday"]; set => this["thursday"] = value; }
            public bool friday { get => (bool)this["friday"]; set => this["friday"] = value; }
            public bool saturday { get => (bool)this["saturday"]; set => this["saturday"] = value; }
            public bool sunday { get => (bool)this["sunday"]; set => this["sunday"] = value; }
            /// <summary>
            /// The getter casts directly, so reading timeToExecute on a row where it was never set
            /// throws. It is the one Schedule column with neither a default nor a non-null rule.
            /// </summary>
            public TimeSpan timeToExecute { get => (TimeSpan)this["timeToExecute"]; set => this["timeToExecute"] = value; }
        }

        public class LiveUserQueriesDataTable : TypedTable<LiveUserQueriesRow>
        {
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new LiveUserQueriesRow(builder);
            public LiveUserQueriesRow NewLiveUserQueriesRow() => New();
            public void AddLiveUserQueriesRow(LiveUserQueriesRow row) => Rows.Add(row);
        }

        public class LiveUserQueriesRow : TypedRow
        {
            internal LiveUserQueriesRow(DataRowBuilder builder) : base(builder) { }
            public int liveUserQueryID { get => (int)this["liveUserQueryID"]; set => this["liveUserQueryID"] = value; }
            /// <summary>
            /// dataSourceID has no relation in InitClass, so the user queries of a data source are
            /// found by comparing ids.
            /// </summary>
            public int dataSourceID { get => (int)this["dataSourceID"]; set => this["dataSourceID"] = value; }
            public string name { get => Text("name"); set => this["name"] = value; }
            public string query { get => Text("query"); set => this["query"] = value; }
            public int liveDataTypeID { get => (int)this["liveDataTypeID"]; set => this["liveDataTypeID"] = value; }
        }
    }
}
