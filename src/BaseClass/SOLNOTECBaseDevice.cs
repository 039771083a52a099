/*
 * The device a driver stands for, and the device behind a list of buttons.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseDevice
    {
        public string Name;
        public string URL;
        public bool isAvailable;
    }

    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
    }
}
