using System;
using System.Collections.Generic;

using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// A tile's settings: whether it shows a user interface, and the cover type handed to its list.
    /// </summary>
    public class CPLLCSDKSettings
    {
      public bool hasUi { get; set; }

      public string coverType { get; set; } = string.Empty;
    }

    /// <summary>
    /// One device tile on the host. Its own property "SOLNOTECDevice" (the id) stays when the
    /// device goes offline. Entity is a host BaseDriverEntity.
    /// </summary>
    public class CPLLCSDKPlatformExtension : ICPLLCOwner
    {
      public CPLLCSDKPlatformExtension(string id)
      {
        this.Properties["SOLNOTECDevice"] = id;
      }

      public CPLLCSDKSettings Settings { get; } = new CPLLCSDKSettings();

      public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();

      public Dictionary<string, Action<string>> Actions { get; } = new Dictionary<string, Action<string>>();

      public object Entity { get; } = new BaseDriverEntity();
    }
}
