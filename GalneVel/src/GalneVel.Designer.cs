namespace GalneVel {
    /// <summary>
    ///The service that extracts info from LordeRix.
    ///</summary>
    public partial class GalneVel {
        
        private System.ComponentModel.IContainer components = null;

        #region Component Designer generated code
        
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.GalneVelEventLog = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.GalneVelEventLog)).BeginInit();
            // 
            // GalneVelEventLog
            // 
            this.GalneVelEventLog.Log = "PLExtractorLog";
            // 
            // GalneVel
            // 
            this.ServiceName = "GalneVel";
            ((System.ComponentModel.ISupportInitialize)(this.GalneVelEventLog)).EndInit();

        }

        #endregion

        /// <summary>
        ///Clean up any resources being used.
        ///</summary>
        /// <param name="disposing">Whether or not the managed resources should be disposed</param>
		protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
			base.Dispose(disposing);
		}
    }
}
