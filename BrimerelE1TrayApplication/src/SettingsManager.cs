/*
 * Thin wrapper over the application's Settings.Default values. Region is the only writable one,
 * and each assignment is persisted at once by calling Save.
 */
using Brimerel.E1.TrayApplication.Properties;

namespace Brimerel.E1.TrayApplication
{
    public class SettingsManager
    {
        public string DeviceConnectCustomUrl => Settings.Default.DeviceConnectCustomUrl;

        public string Region
        {
            get => Settings.Default.Region;
            set
            {
                Settings.Default.Region = value;
                Settings.Default.Save();
            }
        }

        public string TfsAwsAccount => Settings.Default.TfcAwsAccount;

        public string MqttBrokerCustomUrl => Settings.Default.MqttBrokerCustomUrl;
    }
}
