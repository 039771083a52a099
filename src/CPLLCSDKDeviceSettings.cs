/*
 * What a driver tells the shared base about itself: licence, connection defaults and UI.
 */
namespace SOLNOTEC.SDK
{
    public class CPLLCSDKDeviceSettings
    {
        public bool isExtension;
        public bool isDevice;
        public bool isTesting;

        public string licenseKey;
        public string licenseBundle;

        public bool isTcp;
        public string defHost;
        public int defPort;

        public bool hasUi = true;
        public string uiTitle;
        public string iconClose;
        public string coverType;
        public bool promptScreen;

        public bool defHome;
        public bool defRoom;
    }
}
