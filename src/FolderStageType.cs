namespace TORLATIX.ValvaRia.MediaDistribution
{
	/// <summary>
	/// Represents flag indicating special folder types
	/// </summary>
	public enum FolderStageType
	{
		/// <summary>
		/// Default folder type
		/// </summary>
		Default = 0,
		/// <summary>
		/// Scan & Exp folder type
		/// </summary>
		ScanExp = 1,
		/// <summary>
		/// Laser Scan folder type
		/// </summary>
		LaserScan = 2,
		/// <summary>
		/// Ordinary folder type
		/// </summary>
		Ordinary = 3,
	}
}
