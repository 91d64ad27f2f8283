using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// What the device classes publish into: the tile's settings, its properties (name to value),
    /// its actions (name to a handler taking the host's text value) and the host entity, whose
    /// definition change tells the host to read them again.
    /// </summary>
    public interface ICPLLCOwner
    {
      SOLNOTEC.SDK.Platform.CPLLCSDKSettings Settings { get; }

      Dictionary<string, object> Properties { get; }

      Dictionary<string, Action<string>> Actions { get; }

      object Entity { get; }
    }
}
