/*
 * Lets the user view and store the proxy address and port kept in per-user application settings,
 * loading them into the fields when the window is built and persisting them when saved.
 */
using System.Windows;

namespace CreateGateway;

/// <summary>
/// Логика взаимодействия для ProxyWindow.xaml
/// </summary>
public partial class ProxyWindow : Window
{
	public ProxyWindow()
	{
		InitializeComponent();

		Initialize();
	}

	public void Initialize()
	{
		proxyAddress.Text = Properties.Settings.Default.proxy_address;
		proxyPort.Text = Properties.Settings.Default.proxy_port;
	}

	private void OnSaveClicked(object sender, RoutedEventArgs e)
	{
		Properties.Settings.Default.proxy_address = proxyAddress.Text;
		Properties.Settings.Default.proxy_port = proxyPort.Text;
		Properties.Settings.Default.Save();

		DialogResult = true;
	}

	protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
	{
		Visibility = Visibility.Collapsed;
		// Closing is cancelled and the window is only collapsed, so the instance is kept rather
		// than destroyed.
		e.Cancel = true;
	}
}
