using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StandIns;
using TallaNix;
using Xunit;

namespace DataLink.Tests
{
    /// <summary>TallaNix as its users run it: Main against the master stand-in (a copy of
    /// tests/data/tallanix/state.json), the dialog driven through its own controls and handlers on its UI thread
    /// (needs an X display: run under xvfb-run). Main reads the master's location from the registry.</summary>
    public class TallaNixTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder and its own
        /// copy of the state.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "tallanix-" + Guid.NewGuid().ToString("N"));
        private readonly string statePath;
        private readonly HttpServer master;

        public TallaNixTests()
        {
            Directory.CreateDirectory(dir);
            statePath = Path.Combine(dir, "state.json");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "tallanix", "state.json"), statePath);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            master = MasterServer.Start(port, new[] { statePath });
        }

        public void Dispose()
        {
            master.Dispose();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void DataToSend_SavesQueriesCustomQueriesFilesAndFoldersToTheMaster()
        {
            // The name has an apostrophe and a space. The test expects this exact path back in
            // datasetfiles.
            var file = Path.Combine(dir, "o'brien students.csv");
            File.WriteAllText(file, "id\n1\n");
            var folder = Directory.CreateDirectory(Path.Combine(dir, "exports")).FullName;
            // Filled on the UI thread and checked after RunTallaNix returns. Index 0 holds the
            // picks under default set 4, index 1 the picks under Custom.
            var checkedNames = new List<string>[2];

            RunTallaNix(dialog =>
            {
                var queries = Get<CheckedListBox>(dialog, "queriesListBox");
                var querySet = Get<ComboBox>(dialog, "defaultQuerySetDropdown");
                querySet.SelectedValue = 4; // a default set: its queries, fixed
                checkedNames[0] = Checked(queries);
                Assert.False(queries.Enabled);
                querySet.SelectedValue = -1; // Custom: the data set's own picks
                checkedNames[1] = Checked(queries);
                queries.SetItemChecked(0, false); // students
                queries.SetItemChecked(1, true); // teachers

                var customQueries = Get<ListBox>(dialog, "customQueryListBox");
                // Query 121 is edited in place. The final check shows it saved as sections with
                // the new text.
                customQueries.SelectedValue = 121;
                Handler(dialog, "editCustomQueryButton_Click");
                Get<TextBox>(dialog, "queryTextBox").Text = "SELECT id FROM sections";
                Handler(dialog, "saveCustomQueryButton_Click");
                // Adding starts a blank entry, which the save handler fills from the name and
                // query text boxes.
                Handler(dialog, "addCustomQueryButton_Click");
                Get<TextBox>(dialog, "queryNameTextBox").Text = "staff";
                Get<TextBox>(dialog, "queryTextBox").Text = "SELECT * FROM staff";
                Handler(dialog, "saveCustomQueryButton_Click");
                // Removing 122 leaves exactly the sections and staff queries that the assertions
                // expect.
                customQueries.SelectedValue = 122;
                Handler(dialog, "removeCustomQueryButton_Click");

                // The file chooser is modal, so the timer in Answering fills its file name and
                // clicks Open while addFileButton_Click is still waiting on it.
                Answering(fileDialog =>
                {
                    Get<ComboBox>(fileDialog, "fileNameComboBox").Text = file;
                    Get<Button>(fileDialog, "openSaveButton").PerformClick();
                }, () => Handler(dialog, "addFileButton_Click"));
                Answering(folderDialog =>
                {
                    ((FolderBrowserDialog)folderDialog).SelectedPath = folder;
                    Get<Button>(folderDialog, "okButton").PerformClick();
                }, () => Handler(dialog, "addFolderButton_Click"));
                Get<ListBox>(dialog, "filesListBox").SelectedIndex = 0; // /srv/datalink/extra.csv
                Handler(dialog, "removeButton_Click");

                // Saving closes the dialog, which ends Main and lets RunTallaNix return.
                Handler(dialog, "saveAndCloseButton_Click");
            });

            Assert.Equal(new[] { "teachers" }, checkedNames[0]);
            Assert.Equal(new[] { "students" }, checkedNames[1]);
            var dataSet = DataSet120();
            // Choosing Custom (-1) leaves no default query set on the data set.
            Assert.Equal("", (string)dataSet["queryGroupid"]);
            Assert.Equal(new[] { 11 }, dataSet["queryCustomList"].Select(l => (int)l["stdQueryid"]));
            Assert.Equal(new[] { "sections: SELECT id FROM sections", "staff: SELECT * FROM staff" },
                dataSet["userqueries"].Select(q => q["name"] + ": " + q["query"]).OrderBy(q => q));
            Assert.Equal(new[] { file, folder }, dataSet["datasetfiles"].Select(f => (string)f["dataPath"]));
            // Searches the whole data set recursively, so every row, including those added in the
            // dialog, must be stored with an id above zero.
            Assert.All(dataSet.SelectTokens("$..id"), id => Assert.True((int)id > 0));
        }

        [Fact]
        public void DataToSend_RefusesBadNamesAndQueries_AndClosingWithoutSavingLeavesTheMasterUnchanged()
        {
            // A snapshot of the master state taken before TallaNix runs, compared at the end.
            var before = Normalized();
            var messages = new List<string>();
            bool openAfterRefusals = false;
            DataLinkSharedClasses.dataLinkDataSet data = null;
            string loaded = null;

            RunTallaNix(dialog =>
            {
                data = Get<DataLinkSharedClasses.dataLinkDataSet>(dialog, "allDataLinkSettings"); // Main's own
                loaded = data.GetXml();
                // Runs a handler and records the text of each message box it opens, closing the
                // box so the handler can return.
                Action<string> save = handler => Answering(box =>
                {
                    messages.Add(Get<string>(box, "msgbox_text"));
                    ((Form)box).Close();
                }, () => Handler(dialog, handler));
                var name = Get<TextBox>(dialog, "dataSetNameTextBox");
                name.Text = "";
                // An empty name and then a name containing slashes are each refused with their own
                // message.
                save("saveAndCloseButton_Click");
                name.Text = "Rostering/2024";
                save("saveAndCloseButton_Click");
                Handler(dialog, "addCustomQueryButton_Click");
                Get<TextBox>(dialog, "queryNameTextBox").Text = "wipe";
                Get<TextBox>(dialog, "queryTextBox").Text = "DELETE FROM students";
                save("saveCustomQueryButton_Click");
                // Starts with SELECT but has a second statement; the test expects it to be refused
                // with the same message as the DELETE.
                Get<TextBox>(dialog, "queryTextBox").Text = "SELECT 1; DROP TABLE students";
                save("saveCustomQueryButton_Click");
                // After all four refusals the dialog must still be open and still list only its
                // two custom queries.
                openAfterRefusals = dialog.Visible && Get<ListBox>(dialog, "customQueryListBox").Items.Count == 2;

                // edits, then the window is closed instead of saved
                name.Text = "Renamed";
                Get<ComboBox>(dialog, "defaultQuerySetDropdown").SelectedValue = 2;
                Get<ListBox>(dialog, "customQueryListBox").SelectedValue = 122;
                Handler(dialog, "removeCustomQueryButton_Click");
                Get<ListBox>(dialog, "filesListBox").SelectedIndex = 0;
                Handler(dialog, "removeButton_Click");
                // Closing without saving ends Main. Neither the in-memory data set nor the master
                // file may change.
                dialog.Close();
            });

            // Exactly four boxes: one per refusal and no others.
            Assert.Equal(4, messages.Count);
            Assert.Equal("Please enter a name", messages[0]);
            Assert.StartsWith("Slashes", messages[1]);
            Assert.All(messages.Skip(2), m => Assert.StartsWith("Only queries that begin with SELECT", m));
            Assert.True(openAfterRefusals);
            Assert.Equal(loaded, data.GetXml());
            Assert.Equal(before, Normalized());
        }

        [Fact]
        public void UpdateCheck_IsTrueOnlyForANewerVersionInTheFeed()
        {
            // dl.datalink-updates.example is pointed at 127.0.0.1 by /etc/hosts (.ci/run); the feed answers over TLS
            // with the test CA's certificate (stubs/make-test-ca.sh)
            var feed = Path.Combine(dir, "DataLinkVersion.xml");
            // Builds the feed XML for a given version string.
            Func<string, string> version = v => "<DataLink><version>" + v + "</version><url>http://dl.datalink-updates.example/DataLinkSetup.exe</url></DataLink>";
            File.WriteAllText(feed, version("2.1.0.0"));
            using (UpdateFeed.Start(443, new[] { feed }))
            {
                Assert.True(new UpdateChecker().CheckForNewVersion("2.0.5.0"));
                File.WriteAllText(feed, version("1.9.0.0"));
                Assert.False(new UpdateChecker().CheckForNewVersion("2.0.5.0"));
            }
            // With the feed stopped, the check must return false rather than throw.
            Assert.False(new UpdateChecker().CheckForNewVersion("2.0.5.0"));
        }

        /// <summary>Runs TallaNix's Main for configuration 110, data set 120 on a UI thread of its own; drive acts
        /// on the dialog once it is open.</summary>
        private static void RunTallaNix(Action<AddQueryOrFileDialog> drive)
        {
            // Set on the UI thread and rethrown on the test thread, wrapped, once the thread has
            // ended.
            Exception error = null;
            var thread = new Thread(() =>
            {
                EventHandler idle = null;
                // Application.Idle fires many times, including while drive's own modal windows
                // pump messages. The handler therefore waits for a visible dialog and unsubscribes
                // before calling drive, so drive runs only once.
                idle = (s, e) =>
                {
                    var dialog = Application.OpenForms.OfType<AddQueryOrFileDialog>().FirstOrDefault();
                    if (dialog == null || !dialog.Visible)
                        return;
                    Application.Idle -= idle;
                    try { drive(dialog); }
                    catch (Exception ex) { error = ex; if (!dialog.IsDisposed) dialog.Close(); }
                };
                Application.Idle += idle;
                // Main runs the message loop and returns once the dialog closes. Its exception is
                // kept only if drive has not already failed.
                try { TallaNix.Program.Main(new[] { "110", "120" }); }
                catch (Exception ex) { error = error ?? ex; }
            });
            // WinForms and the common file and folder dialogs need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // If the dialog never closes, the test fails after 90 seconds instead of hanging.
            Assert.True(thread.Join(TimeSpan.FromSeconds(90)), "TallaNix did not close");
            if (error != null)
                throw new Exception("TallaNix failed", error);
        }

        /// <summary>Runs action, answering the modal window it opens (a message box, or the common dialog behind
        /// a file or folder chooser) with answer, again at each tick while that window stays open.</summary>
        private static void Answering(Action<object> answer, Action action)
        {
            Exception error = null;
            // MaxValue means no modal window has been seen yet. It is never reset, so the
            // one-second wait counts from the first sighting.
            var seen = DateTime.MaxValue;
            // A WinForms timer ticks on the UI thread through the modal window's own message loop,
            // so answer can run while action is blocked inside that window.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // Any visible form other than the main dialog is taken as the modal window to
                // answer.
                var modal = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is AddQueryOrFileDialog) && f.Visible);
                if (modal == null)
                    return;
                // Mono's file chooser deadlocks if closed while it is still making thumbnails: give it a second
                if (seen == DateTime.MaxValue)
                    seen = DateTime.Now;
                if (DateTime.Now - seen < TimeSpan.FromSeconds(1))
                    return;
                // When the form has no private owner field, as with a message box, answer receives
                // the form itself.
                var owner = modal.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance);
                try { answer(owner != null ? owner.GetValue(modal) : modal); }
                catch (Exception ex) { error = ex; modal.Close(); }
            };
            timer.Start();
            // Blocks until the modal window it opens is closed. Only then is the timer disposed.
            action();
            timer.Dispose();
            if (error != null)
                throw error;
        }

        /// <summary>
        /// Returns the names of the checked items, which are QueryRow objects.
        /// </summary>
        private static List<string> Checked(CheckedListBox list)
        {
            return list.CheckedItems.Cast<DataLinkSharedClasses.dataLinkDataSet.QueryRow>().Select(q => q.name).ToList();
        }

        /// <summary>
        /// Walks up the base types because DeclaredOnly only finds fields declared on the exact
        /// type. A missing field throws MissingFieldException naming the type and the field.
        /// </summary>
        private static T Get<T>(object target, string field)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var info = type.GetField(field, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (info != null)
                    return (T)info.GetValue(target);
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }

        /// <summary>
        /// Calls a private click handler with the dialog as sender and EventArgs.Empty. The
        /// TargetInvocationException from reflection is unwrapped so the test sees the handler's
        /// own exception.
        /// </summary>
        private static void Handler(AddQueryOrFileDialog dialog, string name)
        {
            try
            {
                typeof(AddQueryOrFileDialog).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dialog, new object[] { dialog, EventArgs.Empty });
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        private JToken DataSet120()
        {
            // Picks data set 120 from the first config of the first data source, or null if it is
            // not there.
            return JObject.Parse(File.ReadAllText(statePath)).SelectToken("$.dataSources[0].configs[0].dataSets[?(@.id == 120)]");
        }

        private string Normalized()
        {
            // Round-trips the state through MasterServer.State, so formatting differences from
            // rewriting the file do not count. Only the members State models take part in the
            // comparison.
            return JsonConvert.SerializeObject(JsonConvert.DeserializeObject<MasterServer.State>(File.ReadAllText(statePath)));
        }
    }
}
