using System;

using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A list in which one entry is current (property "Current", empty when none). A press makes
    /// the pressed entry current before it is passed on.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
      public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int capacity, string item, int number)
        : base(owner, coverType, capacity, item, number)
      {
        owner.Properties["Current"] = this.Current;
      }

      public string Current { get; private set; } = string.Empty;

      /// <summary>
      /// Makes the entry labelled mode current and raises the definition change; an unknown
      /// label or the current one does nothing.
      /// </summary>
      public void setMode(string mode)
      {
        if (mode == this.Current || Array.IndexOf(this.Labels, mode) < 0)
          return;
        this.Current = mode;
        this.owner.Properties["Current"] = mode;
        ((BaseDriverEntity) this.owner.Entity).RaiseDefinitionChangedEvent();
      }

      protected override void Pressed(int index, string label)
      {
        this.setMode(label);
        base.Pressed(index, label);
      }
    }
}
