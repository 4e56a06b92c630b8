// Stand-in for the native sync core's device version: the client's version string sent with every request.
namespace Desktop
{
    /// <summary>
    /// Set once by Init at start-up; Instance() is null until then.
    /// </summary>
    public class DeviceVersion
    {
        private static DeviceVersion _instance;

        private readonly string _version;
        private readonly int _buildNumber;
        private readonly string _osVersion;
        private readonly string _makeAndModel;

        private DeviceVersion(string version, int buildNumber, string osVersion, string makeAndModel)
        {
            _version = version;
            _buildNumber = buildNumber;
            _osVersion = osVersion;
            _makeAndModel = makeAndModel;
        }

        public static void Init(string version, int buildNumber, string osVersion, string makeAndModel)
        {
            _instance = new DeviceVersion(version, buildNumber, osVersion, makeAndModel);
        }

        public static DeviceVersion Instance()
        {
            return _instance;
        }

        /// <summary>
        /// E.g. "Windows 1.2.3.4 (build 1020304; OS 10.0.19045.0; Manufacturer: 'X' Model: 'Y')".
        /// </summary>
        public string GetDeviceVersion()
        {
            return string.Format("Windows {0} (build {1}; OS {2}; {3})", _version, _buildNumber, _osVersion, _makeAndModel);
        }
    }
}
