namespace PizzaProbability
{
	/// <summary>
	/// Metadata for the PizzaProbability mod.
	/// </summary>
	public static class PluginInfo
	{
		/// <summary> The mod GUID. </summary>
		public const string PLUGIN_GUID = "PizzaProbability";
		/// <summary> The mod name. </summary>
		public const string PLUGIN_NAME = "PizzaProbability";
		/// <summary> The mod version. </summary>
		public const string PLUGIN_VERSION = "1.2.2";
	}
}
