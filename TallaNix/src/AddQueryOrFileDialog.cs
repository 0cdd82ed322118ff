/*
 * Edits one data set row inside a shared typed DataSet passed in by the caller: its name, the
 * query class it uses, its own custom queries and its file and folder paths. Every edit goes
 * straight into the shared DataSet, and a full copy taken in the constructor is merged back when
 * the form closes, unless Save and Close has cleared the cancel flag first. Removed rows leave
 * their tables at once, so their ids are collected in three lists that the caller reads through
 * getDeletedItems. The constructor keeps populateOnly true while it binds the query class
 * dropdown, so the dropdown's change handler fills and checks the query list without rewriting the
 * stored query class. The software id decides which tabs stay: -1 keeps only files, 0 adds custom
 * queries, and any other value also shows that software's default queries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DataLinkSharedClasses;

namespace TallaNix
{
    /// <summary>
    /// Modal editor for a single data set row; the caller owns allData and reads getDeletedItems
    /// after the form closes.
    /// </summary>
    public class AddQueryOrFileDialog : Form
    {
        #region class variables

        
        /// <summary>
        /// Stores all the default queries to populate in the checked list box
        /// </summary>
        BindingList<dataLinkDataSet.QueryRow> defaultQueries;
        /// <summary>
        /// Stores user entered customer queries
        /// </summary>
        BindingList<dataLinkDataSet.CustomerQueryRow> customQueries;
        /// <summary>
        /// Stores the associated file paths for this dataset
        /// </summary>
        BindingList<dataLinkDataSet.FileRow> files;

        /// <summary>
        /// Clone of the passed in dataset. Used when the cancel button is pressed and we need to revert back to the original state
        /// </summary>
        dataLinkDataSet clonedDataLinkSettings;

        /// <summary>
        /// PAssed in data set
        /// </summary>
        dataLinkDataSet allDataLinkSettings;

        /// <summary>
        /// Defines the selected dataset row. Either already exists in the database or will be inserted
        /// </summary>
        dataLinkDataSet.DataSetRow thisDataSet;

        /// <summary>
        ///  software ID
        /// </summary>
        int software;
       
        /// <summary>
        /// Because of how the query set dropdowns behavior with the changed index event, we need to make sure to 
        /// not overwrite / alter state in the database if the index changed occurs while we are just populating the dataset
        /// </summary>
        bool populateOnly;
        
        /// <summary>
        /// True if we need to discard our updates when the form closes
        /// </summary>
        bool cancel;

        /// <summary>
        ///  The id of the dataset associated with the data. If 0 it is an record to insert depending on what happens when user clicks save
        /// </summary>
        int dataSetID;

        /// <summary>
        /// List of deleted query links (DataSetQueryList ids) to allow rollback
        /// </summary>
        List<int> deletedCustomQueryList;

        /// <summary>
        /// List of deleted customer queries to allow rollback
        /// </summary>
        List<int> deletedCustomerQueries;
        
        /// <summary>
        /// List of deleted file paths to allow rollback
        /// </summary>
        List<int> deletedFiles;
        #endregion

        /// <summary>
        /// Designer container that Dispose releases.
        /// </summary>
        private IContainer components = null;

        #region constructor
        /// <summary>
        /// Contructor for existing data sets
        /// </summary>
        /// <param name="softwareID">Software used for this dataset</param>
        /// <param name="allData">The master dataset holding all the data for this user</param>
        /// <param name="configID">The configuration the dataset belongs to</param>
        /// <param name="dsID">The existing dataset id, 0 for a new dataset</param>
        public AddQueryOrFileDialog(int softwareID, dataLinkDataSet allData, int configID, int dsID = 0)
        {
            // Must run first, because every line below reads or binds controls it creates.
            InitializeComponent();
            deletedCustomQueryList = new List<int>();
            deletedCustomerQueries = new List<int>();
            deletedFiles = new List<int>();
            // Binding and selecting in the dropdown below can raise its SelectedIndexChanged; this
            // flag keeps that handler from storing a query class while the form is only being
            // filled.
            populateOnly = true;
            software = softwareID;
            // Snapshot of every table, merged back in FormClosing when the dialog is cancelled.
            clonedDataLinkSettings = (dataLinkDataSet)allData.Copy();
            allDataLinkSettings = allData;
            dataSetID = dsID;
            // Starts true so that any close other than Save and Close, including the window's
            // close box, reverts the shared DataSet.
            cancel = true;
            // When no row has this id, a new detached row is made below; it joins the DataSet
            // table only in Save and Close, and only when dataSetID is 0.
            thisDataSet = allDataLinkSettings.DataSet.FindBydataSetID(dataSetID);

            if (thisDataSet == null)
            {
                thisDataSet = allDataLinkSettings.DataSet.NewDataSetRow();
                thisDataSet.configurationID = configID;
            }
            else
                dataSetNameTextBox.Text = thisDataSet.name;

            //load configuration files
            files = new BindingList<dataLinkDataSet.FileRow>();
            // The filter is built from dataSetID, so a new data set with id 0 shows whatever file
            // rows already carry 0.
            foreach (dataLinkDataSet.FileRow file in allDataLinkSettings.File.Select("dataSetID=" + dataSetID))
                files.Add(file);

            customQueries = new BindingList<dataLinkDataSet.CustomerQueryRow>();
            foreach (DataRow row in allDataLinkSettings.CustomerQuery.Select("dataSetID=" + dataSetID))
            {
                customQueries.Add((dataLinkDataSet.CustomerQueryRow)row);
            }

            //populate controls
            filesListBox.DisplayMember = "dataPath";
            filesListBox.ValueMember = "dataSetID";
            // The binding list holds the same row objects as the File table, so removing one from
            // the table and from this list keeps both in step.
            filesListBox.DataSource = files;

            customQueryListBox.DisplayMember = "name";
            customQueryListBox.ValueMember = "customerQueryID";
            // ValueMember customerQueryID is what lets saveCustomQueryButton_Click reselect a row
            // by its id.
            customQueryListBox.DataSource = customQueries;

            // -1 drops the default and custom query tabs, 0 drops only the default query tab, and
            // any other value is used as a software id for the Query table.
            switch (software)
            {
                case -1: //no queries, only files
                    tabControl1.TabPages.Remove(tabPage1);
                    tabControl1.TabPages.Remove(tabPage2);
                    // With the custom class stored and no items in queriesListBox, Save and Close
                    // runs its link sync against an empty checked list, so existing query links
                    // for this data set are removed.
                    thisDataSet.queryClassID = Constants.customQueryClassID;
                    break;
                case 0: //only files and custom queries
                    tabControl1.TabPages.Remove(tabPage1);
                    thisDataSet.queryClassID = Constants.customQueryClassID;
                    break;
                default:
                    // Starts empty; defaultQuerySetDropdown_SelectedIndexChanged fills it with
                    // this software's queries.
                    defaultQueries = new BindingList<dataLinkDataSet.QueryRow>();
                    queriesListBox.DataSource = defaultQueries;
                    queriesListBox.DisplayMember = "name";
                    queriesListBox.ValueMember = "queryID";

                    // Collects each query class used by this software's queries once, however many
                    // queries share it.
                    HashSet<int> queryClasses = new HashSet<int>();

                    foreach (DataRow row in allDataLinkSettings.Query.Select("softwareID = " + softwareID))
                    {
                        dataLinkDataSet.QueryRow existingQuery = (dataLinkDataSet.QueryRow)row;
                        queryClasses.Add(existingQuery.queryClassID);
                    }

                    // Final order is the all class first, then the classes found above, then the
                    // custom class last.
                    BindingList<dataLinkDataSet.QueryClassRow> classes = new BindingList<dataLinkDataSet.QueryClassRow>();
                    //custom type needs to be first then followed by the avalible classes in alphabetical order...so the blank one goes at the end 
                    classes.Add(allDataLinkSettings.QueryClass.FindByqueryClassID(Constants.allQueryClassID));
                    foreach (var item in queryClasses)
                    {
                        classes.Add(allDataLinkSettings.QueryClass.FindByqueryClassID(item));
                    }
                    classes.Add(allDataLinkSettings.QueryClass.FindByqueryClassID(Constants.customQueryClassID));

                    defaultQuerySetDropdown.DisplayMember = "name";
                    defaultQuerySetDropdown.ValueMember = "queryClassID";
                    // From here on, selection changes run the dropdown handler, which refills
                    // defaultQueries and checks items.
                    defaultQuerySetDropdown.DataSource = classes;

                    if (!thisDataSet.IsNull("queryClassID"))//-1 will be 'none'... a dataset with no queries
                    {
                        // Selecting the stored class runs the handler, which checks that class's
                        // queries while populateOnly keeps queryClassID unchanged.
                        defaultQuerySetDropdown.SelectedValue = thisDataSet.queryClassID;

                        // For the custom class this checks the saved links again; checking an
                        // already checked item leaves it checked.
                        if(thisDataSet.queryClassID == Constants.customQueryClassID)
                            checkQueriesOfSelectedSet();
                    }
                    else
                    {
                        // A row with no class yet takes index 0, which is the all class added
                        // first above, and stores its id.
                        defaultQuerySetDropdown.SelectedIndex = 0;
                        thisDataSet.queryClassID = (int)defaultQuerySetDropdown.SelectedValue;
                    }
                    break;
            }

            // From now on, dropdown changes made by the user are written to
            // thisDataSet.queryClassID.
            populateOnly = false;
        }
        #endregion

        #region class methods
        /// <summary>
        /// Checks the queries of the set selected in the dropdown
        /// </summary>
        private void checkQueriesOfSelectedSet()
        {
            //-1 means the user wants to pick their own queries
            if ((int)defaultQuerySetDropdown.SelectedValue == Constants.customQueryClassID)
            {
                // Custom class: checks each query that has a DataSetQueryList link to this data
                // set. IndexOf finds it because defaultQueries holds the same QueryRow objects as
                // the Query table.
                foreach (DataRow dr in allDataLinkSettings.DataSetQueryList.Select("dataSetID=" + thisDataSet.dataSetID))
                {
                    dataLinkDataSet.DataSetQueryListRow existingDataSetQueryListRow = (dataLinkDataSet.DataSetQueryListRow)dr;
                    int index = queriesListBox.Items.IndexOf(existingDataSetQueryListRow.QueryRow);

                    if (index != -1)
                        queriesListBox.SetItemChecked(index, true);
                }
            }else if ((int)defaultQuerySetDropdown.SelectedValue != Constants.allQueryClassID)// if its not defined just go with the default 
            {
                // A preset class: checks every query of this software in that class, again matched
                // by row reference.
                foreach (DataRow dr in allDataLinkSettings.Query.Select("softwareID = " + software + " AND queryClassID=" + (int)defaultQuerySetDropdown.SelectedValue))
                {
                    int index = queriesListBox.Items.IndexOf(dr);

                    if (index != -1)
                        queriesListBox.SetItemChecked(index, true);
                }
            }
            else//its defined so grab defined queries from our table
            {
                // All class: every listed query is checked.
                for (int i = 0; i < queriesListBox.Items.Count; i++)
                {
                    queriesListBox.SetItemChecked(i, true);
                }
            }
        }

        /// <summary>
        /// Gets the items this dialog marked for deletion. This is important to do because we are updating changes on the fly right now.
        /// Update database at the end of the configuration dialog call
        /// </summary>
        /// <returns>A list of ids for three tables, this is the way the datatable works with deletions</returns>
        public Tuple<List<int>, List<int>, List<int>> getDeletedItems()
        {
            // Returns the live lists in this order: query link ids, custom query ids, file ids.
            // They are not copied, so the caller sees any later changes.
            return new Tuple<List<int>, List<int>, List<int>>(deletedCustomQueryList, deletedCustomerQueries, deletedFiles);
        }
        #endregion

        #region handlers and wrappers

        /// <summary>
        /// Validates the name, syncs query links for the custom class, adds a new row to the
        /// DataSet table, then closes with cancel cleared.
        /// </summary>
        private void saveAndCloseButton_Click(object sender, EventArgs e)
        {
            // Failing a check returns before cancel is cleared, so the form stays open and nothing
            // is committed. A name made only of spaces is not "" and passes.
            if (dataSetNameTextBox.Text == "")
            {
                MessageBox.Show("Please enter a name");
                dataSetNameTextBox.Select();
                return;
            }
            else if (dataSetNameTextBox.Text.Contains(@"\") || dataSetNameTextBox.Text.Contains(@"/"))
            {
                MessageBox.Show(@"Slashes (\,/) are not supported in Data Set names. Please rename your Data Set.");
                dataSetNameTextBox.Select();
                return;
            }

            // Runs only after both name checks pass.
            thisDataSet.name = dataSetNameTextBox.Text;

            // Link sync example: checked queries 5 and 7 with existing links to 5 and 9; the link
            // to 9 is marked deleted, 5 is pruned from queryIDs leaving 7, and one new link is
            // made for 7.
            if (thisDataSet.queryClassID == Constants.customQueryClassID) { 

                // Link ids to drop, kept so their rows can be removed after the loops and handed
                // to the caller.
                List<int> deletedLinkIDs = new List<int>();
                //used just for lookup
                List<int> queryIDs = new List<int>();
                //make copy so its easier to get queries correct
                List<dataLinkDataSet.QueryRow> rows = new List<dataLinkDataSet.QueryRow>();

                //grab list of query ids that are checked in the list box
                foreach (dataLinkDataSet.QueryRow row in queriesListBox.CheckedItems)
                {
                    // queryIDs is pruned in the next loop, while rows stays whole so the add loop
                    // can still walk every checked query.
                    queryIDs.Add(row.queryID);
                    rows.Add(row);
                }

                //remove all queries that were unselected in the dataset add them to the query row
                foreach (DataRow dr in allDataLinkSettings.DataSetQueryList.Select("dataSetID=" + thisDataSet.dataSetID))
                {
                    dataLinkDataSet.DataSetQueryListRow existingDataSetQueryListRow = (dataLinkDataSet.DataSetQueryListRow)dr;

                    //see our checked items have any of the existing queries selected in the master table
                    if (!queryIDs.Contains(existingDataSetQueryListRow.queryID))
                        deletedLinkIDs.Add(existingDataSetQueryListRow.dataSetQueryListID);
                    else //if it did remove it from the selected query row list (these are new unsaved links represented by dataset id 0)
                        queryIDs.Remove(existingDataSetQueryListRow.queryID);
                }

                //add selected relationships. This list now only contains ids that do not match to the master table since we removed them above
                foreach (dataLinkDataSet.QueryRow row in rows)
                {
                    if (queryIDs.Contains(row.queryID))
                    {
                        // New link for a checked query that had no link to this data set.
                        dataLinkDataSet.DataSetQueryListRow newLink = allDataLinkSettings.DataSetQueryList.NewDataSetQueryListRow();
                        newLink.dataSetID = thisDataSet.dataSetID;
                        newLink.queryID = row.queryID;
                        allDataLinkSettings.DataSetQueryList.AddDataSetQueryListRow(newLink);
                        
                    }
                }

                //delete all relationships to the master table then at the end of the config we delete the relationship
                foreach (int deletedLinkID in deletedLinkIDs)
                {
                    // The link row leaves the table here, so its id in deletedLinkIDs is what the
                    // caller has left to delete it with later.
                    dataLinkDataSet.DataSetQueryListRow existingDataSetQueryListRow = allDataLinkSettings.DataSetQueryList.FindBydataSetQueryListID(deletedLinkID);
                    allDataLinkSettings.DataSetQueryList.RemoveDataSetQueryListRow(existingDataSetQueryListRow);
                }

                //push list back to our dataset to use when deleting the query row if its still in use
                deletedCustomQueryList = deletedLinkIDs;
            }
            // Cleared before Close so FormClosing keeps the edits instead of merging the snapshot
            // back.
            cancel = false;
            //a new dataset needs to be added to the master table
            if(dataSetID == 0)
                allDataLinkSettings.DataSet.AddDataSetRow(thisDataSet);


            // Raises FormClosing, which now leaves the shared DataSet as edited.
            Close();
        } 
        /// <summary>
        /// Adds files to the dataset
        /// </summary>
        private void addFileButton_Click(object sender, EventArgs e)
        {
            // Picks one file and adds it to this data set unless the same path is already linked.
            OpenFileDialog fileChooser = new OpenFileDialog();

            if (fileChooser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Doubling single quotes keeps the path inside the filter's quoted literal, so a
                // path such as it's.txt becomes 'it''s.txt'. A path already listed for this data
                // set is ignored without a message.
                if (allDataLinkSettings.File.Select("dataPath='" + fileChooser.FileName.Replace("'", "''") + "' and dataSetID =" + thisDataSet.dataSetID).Count() == 0)
                {
                    dataLinkDataSet.FileRow file = allDataLinkSettings.File.NewFileRow();
                    file.dataPath = fileChooser.FileName;
                    file.dataSetID = thisDataSet.dataSetID;
                    allDataLinkSettings.File.Rows.Add(file);

                    // Rebuilds the bound list from the table so the new row shows in filesListBox.
                    files.Clear();
                    //load configuration files
                    foreach (dataLinkDataSet.FileRow fileNeeded in allDataLinkSettings.File.Select("dataSetID=" + thisDataSet.dataSetID))
                        files.Add(fileNeeded);
                }
            }
        }

        /// <summary>
        /// Removes the selected file
        /// </summary>
        private void removeButton_Click(object sender, EventArgs e)
        {
            // SelectedItem is null when no file is selected, and then nothing happens.
            dataLinkDataSet.FileRow currentFile = (dataLinkDataSet.FileRow)filesListBox.SelectedItem;
            if (currentFile == null)
                return;
            // Recorded so the caller can delete the file row later, since the row leaves the table
            // on the next line.
            deletedFiles.Add(currentFile.fileID);
            allDataLinkSettings.File.Rows.Remove(currentFile);
            files.Remove(currentFile);
        }

        /// <summary>
        /// Same flow as addFileButton_Click, storing the chosen folder's path instead of a file
        /// path.
        /// </summary>
        private void addFolderButton_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog folderChooser = new FolderBrowserDialog();

            if (folderChooser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Same quote escaping and duplicate check as for files, so a folder already linked
                // is ignored.
                if (allDataLinkSettings.File.Select("dataPath='" + folderChooser.SelectedPath.Replace("'", "''") + "' and dataSetID =" + thisDataSet.dataSetID).Count() == 0)
                {
                    dataLinkDataSet.FileRow file = allDataLinkSettings.File.NewFileRow();
                    file.dataPath = folderChooser.SelectedPath;
                    file.dataSetID = thisDataSet.dataSetID;
                    allDataLinkSettings.File.Rows.Add(file);

                    files.Clear();
                    //load configuration files
                    foreach (dataLinkDataSet.FileRow fileNeeded in allDataLinkSettings.File.Select("dataSetID=" + thisDataSet.dataSetID))
                        files.Add(fileNeeded);
                }
            }
        }

        /// <summary>
        /// Add a custom query to the listbox
        /// </summary>
        private void addCustomQueryButton_Click(object sender, EventArgs e)
        {
            // Switches to editing mode: the editor panel is enabled and the list panel disabled
            // until Save or Cancel.
            addEditQueryPanel.Enabled = true;
            customQueriesPanel.Enabled = false;
            queryNameTextBox.Clear();
            queryTextBox.Clear();
            // Clearing the selection is what makes Save create a new row, because
            // saveCustomQueryButton_Click edits the selected row whenever one exists.
            customQueryListBox.ClearSelected();
            queryNameTextBox.Select();
        }

        /// <summary>
        /// With both boxes empty nothing happens and the editor stays open; with only one filled, a
        /// message is shown.
        /// </summary>
        private void saveCustomQueryButton_Click(object sender, EventArgs e)
        {
            if (queryNameTextBox.Text != "" || queryTextBox.Text != "")
            {
                // Each token has a trailing space, so a query that contains "drop table" in any
                // case is rejected by the upper-case search below.
                List<string> forbiddenCommands = new List<string> { "DROP ", "INSERT ", "ALTER ", "FLUSH ", "START ", "STOP " };//aka no-select queries

                bool validSQLStatement = true;

                if (queryNameTextBox.Text == "" || queryTextBox.Text == "")
                {
                    MessageBox.Show("You must enter a name, and a query to save");
                }
                else
                {
                    foreach (string item in forbiddenCommands)
                    {
                        string queryText = queryTextBox.Text.ToUpper();
                        if (queryText.IndexOf(item) != -1)
                            validSQLStatement = false;
                    }

                    // Trimmed text used only for the numeric test.
                    string query = queryTextBox.Text.Trim().TrimStart(null);
                    double test;
                    //check global variable statements...select, insert, stop, flush. We cannot change data in this way
                    //yet users may use something along the lines of SELECT @@version, @@SET GLOBAL
                    bool isNumeric = double.TryParse(query, out test);
                    
                    // Rejected when the text does not start with SELECT or contains a listed
                    // token, unless it is numeric; for example, SELECT 1 passes and DELETE FROM t
                    // fails.
                    if (!(queryTextBox.Text.ToUpper().StartsWith("SELECT")) || !validSQLStatement)
                    {
                        if (!isNumeric)
                        {
                            MessageBox.Show("Only queries that begin with SELECT, and do not incldue commands to change data (INSERT, DROP, ALTER, etc) commands are premitted");
                            return;
                        }
                    }
                    
                    dataLinkDataSet.CustomerQueryRow row;
                    // A selected row is edited in place. Since the bound list holds that same row,
                    // no rebuild is needed; its item is reset below to show the new name.
                    if (customQueryListBox.SelectedItem != null)
                    {
                        row = (dataLinkDataSet.CustomerQueryRow)customQueryListBox.SelectedItem;
                    }
                    else
                    {
                        // The new row is added to the CustomerQuery table before its fields are
                        // filled in below.
                        row = allDataLinkSettings.CustomerQuery.NewCustomerQueryRow();
                        allDataLinkSettings.CustomerQuery.AddCustomerQueryRow(row);
                    }
                    
                    row.name = queryNameTextBox.Text;
                    row.value = queryTextBox.Text;
                    // Ties the query to this data set, which is the field that the rebuild below
                    // filters on.
                    row.dataSetID = thisDataSet.dataSetID;

                    // A new row is not in the bound list yet, so the list is rebuilt from the
                    // table.
                    if (customQueryListBox.SelectedItem == null)
                    {
                        customQueries.Clear();
                        foreach (DataRow r in allDataLinkSettings.CustomerQuery.Select("dataSetID=" + thisDataSet.dataSetID))
                        {
                            customQueries.Add((dataLinkDataSet.CustomerQueryRow)r);
                        }
                    }
                    else
                        customQueries.ResetItem(customQueries.IndexOf(row));
                    //reselect our added just to make sure it shows in the listbox
                    customQueryListBox.SelectedValue = row.customerQueryID;
                    // Returns to list mode, the reverse of addCustomQueryButton_Click.
                    customQueriesPanel.Enabled = true;
                    addEditQueryPanel.Enabled = false;
                }
            }
        }

        private void editCustomQueryButton_Click(object sender, EventArgs e)
        {
            // The boxes already hold the selected query, loaded by
            // customQueryListBox_SelectedIndexChanged, so Save then edits that row; with no
            // selection, Save adds a new one.
            addEditQueryPanel.Enabled = true;
            customQueriesPanel.Enabled = false;
        }

        private void cancelCustomQueryButton_Click(object sender, EventArgs e)
        {
            // Leaves editing mode and drops unsaved text; the stored row is not touched.
            customQueriesPanel.Enabled = true;
            addEditQueryPanel.Enabled = false;
            queryNameTextBox.Clear();
            queryTextBox.Clear();
        }

        private void removeCustomQueryButton_Click(object sender, EventArgs e)
        {
            // No selection means there is nothing to remove.
            dataLinkDataSet.CustomerQueryRow row = (dataLinkDataSet.CustomerQueryRow)customQueryListBox.SelectedItem;
            if (row == null)
                return;
            // Recorded for the caller, because the row is taken out of the CustomerQuery table on
            // the next line.
            deletedCustomerQueries.Add(row.customerQueryID);
            allDataLinkSettings.CustomerQuery.RemoveCustomerQueryRow(allDataLinkSettings.CustomerQuery.FindBycustomerQueryID(row.customerQueryID));
            // Removing the item from the bound list changes the selection, which reloads the
            // editor boxes.
            customQueries.Remove(row);
        }
 
        /// <summary>
        ///Generates default queries when this value changes
        /// </summary>
        private void defaultQuerySetDropdown_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Refilling the bound list drops all check marks, and checkQueriesOfSelectedSet only
            // ever checks items. Clearing first is what unchecks queries from a previous
            // selection.
            defaultQueries.Clear();
            // Enabled while the list is refilled; the end of this method sets the final state.
            queriesListBox.Enabled = true;

            // Every query of this software is listed whatever class is selected; the class only
            // decides which items get checked.
            foreach (DataRow row in allDataLinkSettings.Query.Select("softwareID = " + software))
            {
                defaultQueries.Add((dataLinkDataSet.QueryRow)row);
            }
            // For a user change, the custom class is stored first and replaced below when a preset
            // class is selected.
            if(!populateOnly)
                thisDataSet.queryClassID = Constants.customQueryClassID;

            // Runs after the refill so IndexOf can find the new items.
            checkQueriesOfSelectedSet(); 

            //user always gets to define queries
            if ((int)defaultQuerySetDropdown.SelectedValue == Constants.customQueryClassID)
            {
                // Only the custom class lets the user change check marks; a preset class shows its
                // checks read-only.
                queriesListBox.Enabled = true;
            }
            else
            {
                queriesListBox.Enabled = false;

                // Together with the line above, a user change stores exactly the selected class
                // id.
                if(!populateOnly)
                    thisDataSet.queryClassID = (int)defaultQuerySetDropdown.SelectedValue;
            } 
        }
        
        /// <summary>
        /// On item selected populate custom queries
        /// </summary>
        private void customQueryListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            //clear out queries in case they change their mind
            queryNameTextBox.Clear();
            // When the selection becomes empty, both boxes stay blank.
            queryTextBox.Clear();

            //load selected query
            if (customQueryListBox.SelectedItem != null)
            {
                dataLinkDataSet.CustomerQueryRow query = (dataLinkDataSet.CustomerQueryRow)customQueryListBox.SelectedItem;
                queryNameTextBox.Text = query.name;
                queryTextBox.Text = query.value;
            }
        }

        /// <summary>
        /// Restores the shared DataSet when cancel is still true.
        /// </summary>
        private void AddQueryOrFileDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            //if the user closes this via the little x we need to reset what they've done
            if(cancel)
                { allDataLinkSettings.Clear(); allDataLinkSettings.Merge(clonedDataLinkSettings); deletedCustomerQueries.Clear(); deletedFiles.Clear(); }
        } 
#endregion
        #region auto generated code

        /// <summary>
        /// Releases the designer container before the base form's own disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: tabPage1 holds the default query dropdown and list, tabPage2 the custom
        /// query panels, and tabPage3 the file list; queriesListBox and addEditQueryPanel start
        /// disabled.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AddQueryOrFileDialog));
            this.saveAndCloseButton = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.defaultQuerySetDropdown = new System.Windows.Forms.ComboBox();
            this.queriesListBox = new System.Windows.Forms.CheckedListBox();
            this.panel3 = new System.Windows.Forms.Panel();
            this.customQueriesPanel = new System.Windows.Forms.Panel();
            this.customQueryListBox = new System.Windows.Forms.ListBox();
            this.addCustomQueryButton = new System.Windows.Forms.Button();
            this.editCustomQueryButton = new System.Windows.Forms.Button();
            this.removeCustomQueryButton = new System.Windows.Forms.Button();
            this.addEditQueryPanel = new System.Windows.Forms.Panel();
            this.cancelCustomQueryButton = new System.Windows.Forms.Button();
            this.saveCustomQueryButton = new System.Windows.Forms.Button();
            this.queryTextBox = new System.Windows.Forms.TextBox();
            this.queryName = new System.Windows.Forms.Label();
            this.queryNameTextBox = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.panel4 = new System.Windows.Forms.Panel();
            this.removeFileButton = new System.Windows.Forms.Button();
            this.addFolderButton = new System.Windows.Forms.Button();
            this.addFileButton = new System.Windows.Forms.Button();
            this.filesListBox = new System.Windows.Forms.ListBox();
            this.label3 = new System.Windows.Forms.Label();
            this.dataSetNameTextBox = new System.Windows.Forms.TextBox();
            this.dataSetNameLabel = new System.Windows.Forms.Label();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.tabPage3 = new System.Windows.Forms.TabPage();
            this.panel3.SuspendLayout();
            this.customQueriesPanel.SuspendLayout();
            this.addEditQueryPanel.SuspendLayout();
            this.panel4.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.tabPage3.SuspendLayout();
            this.SuspendLayout();
            // 
            // saveAndCloseButton
            // 
            this.saveAndCloseButton.Location = new System.Drawing.Point(355, 563);
            this.saveAndCloseButton.Name = "saveAndCloseButton";
            this.saveAndCloseButton.Size = new System.Drawing.Size(106, 23);
            this.saveAndCloseButton.TabIndex = 4;
            this.saveAndCloseButton.Text = "Save and Close";
            this.saveAndCloseButton.UseVisualStyleBackColor = true;
            this.saveAndCloseButton.Click += new System.EventHandler(this.saveAndCloseButton_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(6, 7);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(64, 20);
            this.label1.TabIndex = 0;
            this.label1.Text = "Queries";
            // 
            // defaultQuerySetDropdown
            // 
            this.defaultQuerySetDropdown.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.defaultQuerySetDropdown.FormattingEnabled = true;
            this.defaultQuerySetDropdown.Location = new System.Drawing.Point(76, 9);
            this.defaultQuerySetDropdown.Name = "defaultQuerySetDropdown";
            this.defaultQuerySetDropdown.Size = new System.Drawing.Size(349, 21);
            this.defaultQuerySetDropdown.TabIndex = 1;
            this.defaultQuerySetDropdown.SelectedIndexChanged += new System.EventHandler(this.defaultQuerySetDropdown_SelectedIndexChanged);
            // 
            // queriesListBox
            // 
            this.queriesListBox.CheckOnClick = true;
            this.queriesListBox.Enabled = false;
            this.queriesListBox.FormattingEnabled = true;
            this.queriesListBox.Location = new System.Drawing.Point(10, 36);
            this.queriesListBox.Name = "queriesListBox";
            this.queriesListBox.Size = new System.Drawing.Size(415, 454);
            this.queriesListBox.TabIndex = 2;
            // 
            // panel3
            // 
            this.panel3.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel3.Controls.Add(this.customQueriesPanel);
            this.panel3.Controls.Add(this.addEditQueryPanel);
            this.panel3.Controls.Add(this.label2);
            this.panel3.Location = new System.Drawing.Point(10, 7);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(429, 481);
            this.panel3.TabIndex = 1;
            // 
            // customQueriesPanel
            // 
            this.customQueriesPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.customQueriesPanel.Controls.Add(this.customQueryListBox);
            this.customQueriesPanel.Controls.Add(this.addCustomQueryButton);
            this.customQueriesPanel.Controls.Add(this.editCustomQueryButton);
            this.customQueriesPanel.Controls.Add(this.removeCustomQueryButton);
            this.customQueriesPanel.Location = new System.Drawing.Point(13, 23);
            this.customQueriesPanel.Name = "customQueriesPanel";
            this.customQueriesPanel.Size = new System.Drawing.Size(399, 222);
            this.customQueriesPanel.TabIndex = 8;
            // 
            // customQueryListBox
            // 
            this.customQueryListBox.FormattingEnabled = true;
            this.customQueryListBox.Location = new System.Drawing.Point(3, 4);
            this.customQueryListBox.Name = "customQueryListBox";
            this.customQueryListBox.Size = new System.Drawing.Size(295, 212);
            this.customQueryListBox.TabIndex = 6;
            this.customQueryListBox.SelectedIndexChanged += new System.EventHandler(this.customQueryListBox_SelectedIndexChanged);
            // 
            // addCustomQueryButton
            // 
            this.addCustomQueryButton.Location = new System.Drawing.Point(304, 4);
            this.addCustomQueryButton.Name = "addCustomQueryButton";
            this.addCustomQueryButton.Size = new System.Drawing.Size(75, 22);
            this.addCustomQueryButton.TabIndex = 3;
            this.addCustomQueryButton.Text = "Add";
            this.addCustomQueryButton.UseVisualStyleBackColor = true;
            this.addCustomQueryButton.Click += new System.EventHandler(this.addCustomQueryButton_Click);
            // 
            // editCustomQueryButton
            // 
            this.editCustomQueryButton.Location = new System.Drawing.Point(304, 31);
            this.editCustomQueryButton.Name = "editCustomQueryButton";
            this.editCustomQueryButton.Size = new System.Drawing.Size(75, 23);
            this.editCustomQueryButton.TabIndex = 4;
            this.editCustomQueryButton.Text = "Edit";
            this.editCustomQueryButton.UseVisualStyleBackColor = true;
            this.editCustomQueryButton.Click += new System.EventHandler(this.editCustomQueryButton_Click);
            // 
            // removeCustomQueryButton
            // 
            this.removeCustomQueryButton.Location = new System.Drawing.Point(304, 60);
            this.removeCustomQueryButton.Name = "removeCustomQueryButton";
            this.removeCustomQueryButton.Size = new System.Drawing.Size(75, 23);
            this.removeCustomQueryButton.TabIndex = 5;
            this.removeCustomQueryButton.Text = "Delete";
            this.removeCustomQueryButton.UseVisualStyleBackColor = true;
            this.removeCustomQueryButton.Click += new System.EventHandler(this.removeCustomQueryButton_Click);
            // 
            // addEditQueryPanel
            // 
            this.addEditQueryPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.addEditQueryPanel.Controls.Add(this.cancelCustomQueryButton);
            this.addEditQueryPanel.Controls.Add(this.saveCustomQueryButton);
            this.addEditQueryPanel.Controls.Add(this.queryTextBox);
            this.addEditQueryPanel.Controls.Add(this.queryName);
            this.addEditQueryPanel.Controls.Add(this.queryNameTextBox);
            this.addEditQueryPanel.Enabled = false;
            this.addEditQueryPanel.Location = new System.Drawing.Point(13, 251);
            this.addEditQueryPanel.Name = "addEditQueryPanel";
            this.addEditQueryPanel.Size = new System.Drawing.Size(399, 215);
            this.addEditQueryPanel.TabIndex = 6;
            // 
            // cancelCustomQueryButton
            // 
            this.cancelCustomQueryButton.Location = new System.Drawing.Point(314, 188);
            this.cancelCustomQueryButton.Name = "cancelCustomQueryButton";
            this.cancelCustomQueryButton.Size = new System.Drawing.Size(75, 22);
            this.cancelCustomQueryButton.TabIndex = 11;
            this.cancelCustomQueryButton.Text = "Cancel";
            this.cancelCustomQueryButton.UseVisualStyleBackColor = true;
            this.cancelCustomQueryButton.Click += new System.EventHandler(this.cancelCustomQueryButton_Click);
            // 
            // saveCustomQueryButton
            // 
            this.saveCustomQueryButton.Location = new System.Drawing.Point(232, 188);
            this.saveCustomQueryButton.Name = "saveCustomQueryButton";
            this.saveCustomQueryButton.Size = new System.Drawing.Size(75, 22);
            this.saveCustomQueryButton.TabIndex = 10;
            this.saveCustomQueryButton.Text = "Save";
            this.saveCustomQueryButton.UseVisualStyleBackColor = true;
            this.saveCustomQueryButton.Click += new System.EventHandler(this.saveCustomQueryButton_Click);
            // 
            // queryTextBox
            // 
            this.queryTextBox.Location = new System.Drawing.Point(13, 42);
            this.queryTextBox.Multiline = true;
            this.queryTextBox.Name = "queryTextBox";
            this.queryTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.queryTextBox.Size = new System.Drawing.Size(376, 140);
            this.queryTextBox.TabIndex = 9;
            // 
            // queryName
            // 
            this.queryName.AutoSize = true;
            this.queryName.Location = new System.Drawing.Point(10, 19);
            this.queryName.Name = "queryName";
            this.queryName.Size = new System.Drawing.Size(35, 13);
            this.queryName.TabIndex = 8;
            this.queryName.Text = "Name";
            // 
            // queryNameTextBox
            // 
            this.queryNameTextBox.Location = new System.Drawing.Point(51, 16);
            this.queryNameTextBox.Name = "queryNameTextBox";
            this.queryNameTextBox.Size = new System.Drawing.Size(338, 20);
            this.queryNameTextBox.TabIndex = 7;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(9, 0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(64, 20);
            this.label2.TabIndex = 1;
            this.label2.Text = "Custom";
            // 
            // panel4
            // 
            this.panel4.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel4.Controls.Add(this.removeFileButton);
            this.panel4.Controls.Add(this.addFolderButton);
            this.panel4.Controls.Add(this.addFileButton);
            this.panel4.Controls.Add(this.filesListBox);
            this.panel4.Controls.Add(this.label3);
            this.panel4.Location = new System.Drawing.Point(6, 6);
            this.panel4.Name = "panel4";
            this.panel4.Size = new System.Drawing.Size(433, 481);
            this.panel4.TabIndex = 1;
            // 
            // removeFileButton
            // 
            this.removeFileButton.Location = new System.Drawing.Point(337, 410);
            this.removeFileButton.Name = "removeFileButton";
            this.removeFileButton.Size = new System.Drawing.Size(75, 22);
            this.removeFileButton.TabIndex = 10;
            this.removeFileButton.Text = "Remove";
            this.removeFileButton.UseVisualStyleBackColor = true;
            this.removeFileButton.Click += new System.EventHandler(this.removeButton_Click);
            // 
            // addFolderButton
            // 
            this.addFolderButton.Location = new System.Drawing.Point(99, 410);
            this.addFolderButton.Name = "addFolderButton";
            this.addFolderButton.Size = new System.Drawing.Size(75, 22);
            this.addFolderButton.TabIndex = 9;
            this.addFolderButton.Text = "Add Folder";
            this.addFolderButton.UseVisualStyleBackColor = true;
            this.addFolderButton.Click += new System.EventHandler(this.addFolderButton_Click);
            // 
            // addFileButton
            // 
            this.addFileButton.Location = new System.Drawing.Point(18, 410);
            this.addFileButton.Name = "addFileButton";
            this.addFileButton.Size = new System.Drawing.Size(75, 22);
            this.addFileButton.TabIndex = 8;
            this.addFileButton.Text = "Add File";
            this.addFileButton.UseVisualStyleBackColor = true;
            this.addFileButton.Click += new System.EventHandler(this.addFileButton_Click);
            // 
            // filesListBox
            // 
            this.filesListBox.FormattingEnabled = true;
            this.filesListBox.Location = new System.Drawing.Point(18, 43);
            this.filesListBox.Name = "filesListBox";
            this.filesListBox.Size = new System.Drawing.Size(394, 355);
            this.filesListBox.TabIndex = 2;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(15, 18);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(99, 20);
            this.label3.TabIndex = 1;
            this.label3.Text = "Files/Folders";
            // 
            // dataSetNameTextBox
            // 
            this.dataSetNameTextBox.Location = new System.Drawing.Point(64, 12);
            this.dataSetNameTextBox.Name = "dataSetNameTextBox";
            this.dataSetNameTextBox.Size = new System.Drawing.Size(251, 20);
            this.dataSetNameTextBox.TabIndex = 2;
            // 
            // dataSetNameLabel
            // 
            this.dataSetNameLabel.AutoSize = true;
            this.dataSetNameLabel.Location = new System.Drawing.Point(23, 15);
            this.dataSetNameLabel.Name = "dataSetNameLabel";
            this.dataSetNameLabel.Size = new System.Drawing.Size(35, 13);
            this.dataSetNameLabel.TabIndex = 3;
            this.dataSetNameLabel.Text = "Name";
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Controls.Add(this.tabPage3);
            this.tabControl1.Location = new System.Drawing.Point(12, 36);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(453, 521);
            this.tabControl1.TabIndex = 6;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.queriesListBox);
            this.tabPage1.Controls.Add(this.label1);
            this.tabPage1.Controls.Add(this.defaultQuerySetDropdown);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(445, 495);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Default Queries";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.panel3);
            this.tabPage2.Location = new System.Drawing.Point(4, 22);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage2.Size = new System.Drawing.Size(445, 495);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "Custom Queries";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // tabPage3
            // 
            this.tabPage3.Controls.Add(this.panel4);
            this.tabPage3.Location = new System.Drawing.Point(4, 22);
            this.tabPage3.Name = "tabPage3";
            this.tabPage3.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage3.Size = new System.Drawing.Size(445, 495);
            this.tabPage3.TabIndex = 2;
            this.tabPage3.Text = "Files/Folders";
            this.tabPage3.UseVisualStyleBackColor = true;
            // 
            // AddQueryOrFileDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(477, 594);
            this.Controls.Add(this.dataSetNameLabel);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.dataSetNameTextBox);
            this.Controls.Add(this.saveAndCloseButton);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "AddQueryOrFileDialog";
            this.Text = "Data to Send";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.AddQueryOrFileDialog_FormClosing);
            this.panel3.ResumeLayout(false);
            this.panel3.PerformLayout();
            this.customQueriesPanel.ResumeLayout(false);
            this.addEditQueryPanel.ResumeLayout(false);
            this.addEditQueryPanel.PerformLayout();
            this.panel4.ResumeLayout(false);
            this.panel4.PerformLayout();
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage1.PerformLayout();
            this.tabPage2.ResumeLayout(false);
            this.tabPage3.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        } 

        /// <summary>
        /// Controls created in InitializeComponent; the constructor removes tabPage1 and tabPage2
        /// from tabControl1 depending on the software id.
        /// </summary>
        private System.Windows.Forms.Button saveAndCloseButton;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox defaultQuerySetDropdown;
        private System.Windows.Forms.CheckedListBox queriesListBox;
        private System.Windows.Forms.Panel panel3;
        private System.Windows.Forms.Panel customQueriesPanel;
        private System.Windows.Forms.Button addCustomQueryButton;
        private System.Windows.Forms.Button editCustomQueryButton;
        private System.Windows.Forms.Button removeCustomQueryButton;
        private System.Windows.Forms.Panel addEditQueryPanel;
        private System.Windows.Forms.Button cancelCustomQueryButton;
        private System.Windows.Forms.Button saveCustomQueryButton;
        private System.Windows.Forms.TextBox queryTextBox;
        private System.Windows.Forms.Label queryName;
        private System.Windows.Forms.TextBox queryNameTextBox;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Panel panel4;
        private System.Windows.Forms.Button removeFileButton;
        private System.Windows.Forms.Button addFolderButton;
        private System.Windows.Forms.Button addFileButton;
        private System.Windows.Forms.ListBox filesListBox;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox dataSetNameTextBox;
        private System.Windows.Forms.Label dataSetNameLabel;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.TabPage tabPage3;
        private System.Windows.Forms.ListBox customQueryListBox;
        #endregion
    }
}
