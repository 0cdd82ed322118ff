using System.Collections.Generic;

namespace GalneVel {
	/// <summary>
	///     The body of a live API request: the data source to ask, the live data type of the query to run and
	///     the values for its {placeholders}.
	/// </summary>
	public class LiveRequestJSON {
		public int dataSourceID { get; set; }
		public int liveDataType { get; set; }
		public Dictionary<string, string> varmap { get; set; }
	}
}
