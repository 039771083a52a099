/*
 * Builds its button list as an interlock list, then passes through that list's current selection
 * and mode changes, logging to the console.
 */
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device {

    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, BaseClass.SOLNOTECListButtonsDevice device, string item, int number = 10) :
            base(owner, device, item, number) {
        }

        /// <summary>
        /// Returns an interlock list instead of the base list type.
        /// </summary>
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number) {
            onConsole?.Invoke($"DeviceButtonList {bai().Name} getting a list with {item} and {number}");

            return new CPLLCSDKExtensionUIListInterlock(een(), eeo().coverType, 100, item, number);
        }

        /// <summary>
        /// Gives an empty string, not null, when _list is null or not an interlock list.
        /// </summary>
        public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;

        /// <summary>
        /// Only logs when _list is not an interlock list.
        /// </summary>
        public void setMode(string mode) {
            onConsole?.Invoke($"Setting {bai().Name} List Interlock mode {mode}");

            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
