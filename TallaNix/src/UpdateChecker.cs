/*
 * Reads a remote XML document rooted at DataLink, takes the text of its version and url elements,
 * and reports whether that version is newer than the caller's. CheckForNewVersion must run first,
 * since it fills the url that downloadNewVersion hands to the system to open. Read or parse
 * failures are swallowed, keeping whatever was read before them.
 */
using System;
using System.Xml;
using System.Diagnostics;

namespace TallaNix
{
    public class UpdateChecker
    {
        /// <summary>
        /// Stays null until version text is parsed; Version.CompareTo ranks null below any version,
        /// so no update is reported then.
        /// </summary>
        private Version newVersion = null;
        private string url = "";
        private string XMLurl = "";
        private XmlTextReader reader;
        public UpdateChecker()
        {
            XMLurl = "https://dl.datalink-updates.example/DataLinkVersion.xml";
        }
        public bool CheckForNewVersion(string version)
        {
            // Parsed outside the try, so a malformed caller string throws to the caller rather
            // than being swallowed.
            Version currentVersion = new Version(version);
            try
            {
                reader = new XmlTextReader(XMLurl);
                // Prohibiting DTDs and clearing the resolver keeps the document from pulling in
                // external entities.
                reader.DtdProcessing = DtdProcessing.Prohibit;
                reader.XmlResolver = null;
                reader.MoveToContent();
                string elementName = "";
                if ((reader.NodeType == XmlNodeType.Element) &&
                  (reader.Name == "DataLink"))
                {
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            // Remembers the last opened element so following text is matched to
                            // it, e.g. <version>1.2.0</version> sets newVersion to 1.2.0.
                            elementName = reader.Name;
                        }
                        else
                        { 
                            if ((reader.NodeType == XmlNodeType.Text) && (reader.HasValue))
                            {
                                switch (elementName)
                                {
                                    case "version":
                                        newVersion = new Version(reader.Value);
                                        break;
                                    case "url":
                                        url = reader.Value;
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            { 
            }
            finally
            {
                if (reader != null) reader.Close();
            }
            
            // E.g. current 1.2 against remote 1.10 gives -1, so true; equal versions give false.
            if (currentVersion.CompareTo(newVersion) < 0)
                return true;
            else
                return false;
        }

        public void downloadNewVersion()
        {
            if (url == "") return;
            Uri downloadUri;
            // Only absolute http or https links are opened; anything else returns silently.
            if (!Uri.TryCreate(url, UriKind.Absolute, out downloadUri) ||
                (downloadUri.Scheme != Uri.UriSchemeHttp && downloadUri.Scheme != Uri.UriSchemeHttps))
                return;
            // Mono 6.x cannot hand a URL to the desktop (Win32Exception "Cannot find the specified file"):
            // the link is then not opened, as for an unusable url above.
            try { Process.Start(url); } catch (System.ComponentModel.Win32Exception) { }
        }

    }
}
