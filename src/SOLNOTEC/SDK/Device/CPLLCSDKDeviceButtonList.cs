using System;
using System.Collections.Generic;
using System.Linq;

using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Publishes a list-buttons device as a list: its Items (label first) are the entries, and a
    /// press of entry i calls the device's setPress(i, values of that entry as last published).
    /// </summary>
    public class CPLLCSDKDeviceButtonList : IDisposable
    {
      public Action<string> onConsole;

      protected CPLLCSDKExtensionUIButtonList _list;

      private readonly ICPLLCOwner _owner;
      private readonly SOLNOTECListButtonsDevice _device;
      private List<string[]> _items = new List<string[]>();

      public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
      {
        // Set before newList, which a derived class overrides and which runs before the derived
        // constructor body.
        this._owner = owner;
        this._device = device;
        this._list = this.newList(item, number);
        this._list.onPress = this.Press;
      }

      protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
      {
        return new CPLLCSDKExtensionUIButtonList(this.getOwner(), this.getSettings().coverType, 100, item, number);
      }

      public SOLNOTECListButtonsDevice getDevice()
      {
        return this._device;
      }

      public ICPLLCOwner getOwner()
      {
        return this._owner;
      }

      public CPLLCSDKSettings getSettings()
      {
        return this._owner.Settings;
      }

      /// <summary>
      /// Republishes the entries and "Online", then raises the definition change.
      /// </summary>
      public void Update()
      {
        List<string[]> items = this._device.Items();
        this._items = items;
        this._list.setItems(items.Select(v => v.Length > 0 ? v[0] : string.Empty));
        this._owner.Properties["Online"] = this._device.isAvailable;
        ((BaseDriverEntity) this._owner.Entity).RaiseDefinitionChangedEvent();
      }

      public void Dispose()
      {
        this._list.Dispose();
      }

      private void Press(int index)
      {
        List<string[]> items = this._items;
        if (index >= items.Count)
          return;
        this.onConsole?.Invoke("CPLLCSDKDeviceButtonList.Press for '" + this._device.Name + "' index=" + index);
        this._device.setPress(index, items[index]);
      }
    }
}
