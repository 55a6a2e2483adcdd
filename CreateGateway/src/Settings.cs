namespace CreateGateway
{
	/// <summary>
	/// Для чтения настроек из файла appsettings.json
	/// </summary>
	internal class Settings
	{
		/// <summary>
		/// Bound by property name; a missing key leaves null, or 0 for the sleep values.
		/// </summary>
		public string create_url { get; set; }
		public string valid_url { get; set; }
		public string config_url { get; set; }
		public string action_url { get; set; }
		public string status_url { get; set; }
		public int sleep_min { get; set; }
		public int sleep_max { get; set; }
	}
}
