using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DataLinkSharedClasses;
using Microsoft.Win32;

namespace TallaNix
{
    public static class Program
    {
        /// <summary>
        /// TallaNix &lt;configurationID&gt; &lt;dataSetID, 0 for a new one&gt;: checks for a new version, then edits that
        /// data set in the "Data to Send" dialog with the settings from the master, and saves them back.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            UpdateChecker updateChecker = new UpdateChecker();
            if (updateChecker.CheckForNewVersion(version) && MessageBox.Show("A new version of DataLink is available. Download it now?", "DataLink", MessageBoxButtons.YesNo) == DialogResult.Yes)
                updateChecker.downloadNewVersion();

            // The install id and master location, as the service reads and creates them
            RegistryKey regKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\LordeRix");
            if ((regKey.GetValue("InstallID") ?? "").ToString() == "")
                regKey.SetValue("InstallID", InstallationCodeGenerator.Value());
            if (regKey.GetValue("MasterLocation") == null)
                regKey.SetValue("MasterLocation", "https://dlmaster.example/");
            string installID = regKey.GetValue("InstallID").ToString();
            regKey.Close();

            MasterCommunicator master = new MasterCommunicator(installID, new dataLinkDataSet(), version);
            dataLinkDataSet allData = master.reloadData(30);

            int configID = int.Parse(args[0]);
            int dataSetID = int.Parse(args[1]);
            dataLinkDataSet.ConfigurationRow configuration = allData.Configuration.First(c => c.configurationID == configID);
            AddQueryOrFileDialog dialog = new AddQueryOrFileDialog(allData.DataSource.FindBydataSourceID(configuration.dataSourceID).softwareID, allData, configID, dataSetID);
            Application.Run(dialog);

            var deleted = dialog.getDeletedItems();
            master.saveData(allData, new Dictionary<string, List<int>>() { {"configIDs",new List<int>() }, {"dataSourceIDs",new List<int>() }, {"dataSetIDs",new List<int>() }, {"uploadSettingIDs",new List<int>() }, {"alarmEmailIDs",new List<int>() }, {"dataSetCustomQueryListIDs",deleted.Item1 }, {"customerQueryIDs",deleted.Item2 }, {"dataSetFileIDs",deleted.Item3 }, {"scheduleIDs",new List<int>() } });
        }
    }
}
