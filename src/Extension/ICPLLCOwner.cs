/*
 * What the device and UI lists need of the extension that owns them.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Extension
{
    public interface ICPLLCOwner
    {
        DriverEntity Entity { get; }
        CPLLCSDKExtensionDefinition Definition { get; }
        CPLLCSDKDeviceSettings Settings { get; }
        bool isLicensed { get; }

        void onInitialize();
        void onUpdate();
        void publishUI(string id, object value);
        void establishConfiguration(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);
    }
}
