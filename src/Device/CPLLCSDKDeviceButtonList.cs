/*
 * A device shown as a list of buttons; derived lists choose the kind of list through newList.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device {

    /// <summary>
    /// Holds the owner and device for a derived list and builds the button list once, in the
    /// constructor; later code reaches them through bai, een and eeo.
    /// </summary>
    public class CPLLCSDKDeviceButtonList {
        private readonly ICPLLCOwner _owner;
        private readonly SOLNOTECListButtonsDevice _device;
        protected readonly CPLLCSDKExtensionUIButtonList _list;
        public Action<string> onConsole;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) {
            _owner = owner;
            _device = device;
            // A derived override of newList runs here before the derived constructor body, so it
            // can rely only on _owner and _device, which are set just above.
            _list = newList(item, number);
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number) {
            onConsole?.Invoke($"DeviceButtonList {bai().Name} getting a list with {item} and {number}");

            // The base builds a plain list using the owner's coverType; its buttons "item 1" to
            // "item number" start out published as unselected.
            return new CPLLCSDKExtensionUIButtonList(een(), eeo().coverType, 100, item, number);
        }

        protected SOLNOTECListButtonsDevice bai() {
            return _device;
        }

        protected ICPLLCOwner een() {
            return _owner;
        }

        protected CPLLCSDKDeviceSettings eeo() {
            return _owner.Settings;
        }
    }
}
