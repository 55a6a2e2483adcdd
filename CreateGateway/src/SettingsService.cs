/*
 * Copies the URL and sleep-range values bound from configuration into private fields once, at
 * construction, and returns each through a simple getter required by ISettingsService.
 */
using Microsoft.Extensions.Options;
using Watchdog.Common;

namespace CreateGateway
{
	/// <summary>
	/// Чтение настроек
	/// </summary>
	internal class SettingsService : ISettingsService
	{
		/// <summary>
		/// If a configuration key is absent, the matching URL stays null.
		/// </summary>
		private string _create_url;
		private string _valid_url;
		private string _config_url;
		private string _action_url;
		private string _status_url;
		/// <summary>
		/// If the sleep keys are absent, these bounds stay at the int default of 0.
		/// </summary>
		private int _sleep_min;
		private int _sleep_max;

		/// <summary>
		/// Создание настроек
		/// </summary>
		/// <param name="options">Настройки</param>
		public SettingsService(IOptions<Settings> options)
		{
			// Values are copied once here, so later getter calls return these copies rather than
			// reading options again.
			_create_url = options.Value.create_url;
			_valid_url = options.Value.valid_url;
			_config_url = options.Value.config_url;
			_action_url = options.Value.action_url;
			_status_url = options.Value.status_url;
			_sleep_min = options.Value.sleep_min;
			_sleep_max = options.Value.sleep_max;
		}

		public string GetCreateUrl()
		{
			return _create_url;
		}

		public string GetValidUrl()
		{
			return _valid_url;
		}

		public string GetConfigUrl()
		{
			return _config_url;
		}

		public string GetActionUrl()
		{
			return _action_url;
		}

		public string GetStatusUrl()
		{
			return _status_url;
		}

		/// <summary>
		/// Returned exactly as configured; nothing compares it with the maximum.
		/// </summary>
		public int GetSleepMin()
		{
			return _sleep_min;
		}

		public int GetSleepMax()
		{
			return _sleep_max;
		}

	}
}
