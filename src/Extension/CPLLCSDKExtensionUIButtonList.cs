/*
 * Buttons labelled "item 1" to "item N", each published to the host as a UI value that says whether
 * it is selected. In an interlock list at most one is selected.
 */
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButtonList
    {
        private readonly ICPLLCOwner _owner;
        protected readonly List<string> buttons = new List<string>();

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int size, string item, int number)
        {
            _owner = owner;
            for (int i = 1; i <= number; i++)
                buttons.Add(string.Format("{0} {1}", item, i));
            publish(null);
        }

        protected void publish(string selected)
        {
            foreach (string button in buttons)
                _owner.publishUI(button, button == selected);
        }
    }

    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int size, string item, int number)
            : base(owner, coverType, size, item, number)
        {
        }

        /// <summary>
        /// Label of the selected button, null when none is.
        /// </summary>
        public string Current { get; private set; }

        /// <summary>
        /// Selects the button labelled mode and releases the others; a mode that is no button
        /// selects none.
        /// </summary>
        public void setMode(string mode)
        {
            Current = buttons.Contains(mode) ? mode : null;
            publish(Current);
        }
    }
}
