/*
 * Swaps the button list's underlying UI list for an interlock list, then exposes that list's
 * current value and mode setting, logging creation and mode changes to the optional console
 * callback.
 */
namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
      public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTEC.BaseClass.SOLNOTECListButtonsDevice device, string item, int number = 10)
        : base(owner, device, item, number)
      {
      }

      protected override SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIButtonList newList(string item, int number)
      {
        this.onConsole?.Invoke(string.Format(StringCache.kb(751653163), this.getDevice().Name, item, number));
        // The value 100 is passed unchanged, and the cover type comes from the device settings.
        return new SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock(this.getOwner(), this.getSettings().coverType, 100, item, number);
      }

      public string Current
      {
        get
        {
          // Returns an empty string, never null, when no interlock list is present.
          return (this._list as SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
        }
      }

      public void setMode(string mode)
      {
        // The mode change is still logged even when no interlock list exists to receive it.
        this.onConsole?.Invoke(StringCache.kb(751653216) + this.getDevice().Name + StringCache.kb(751694379) + mode);
        (this._list as SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
      }
    }
}
