// Stand-in for the host's SDK (Crestron Home / SIMPL#): only the members that the driver calls,
// and one placeholder type for each namespace that the driver's files name.
using System;

namespace Crestron.SimplSharp
{
	public static class CrestronConsole
	{
		public static void PrintLine(string message)
		{
			Console.WriteLine(message);
		}
	}
}

namespace Crestron.SimplSharp.Reflection { internal class Placeholder { } }

namespace Crestron.SimplSharpPro { internal class Placeholder { } }

namespace Crestron.SimplSharpPro.DeviceSupport { internal class Placeholder { } }

namespace Crestron.SimplSharpPro.CrestronThread { internal class Placeholder { } }

namespace Crestron.DeviceDrivers.SDK { internal class Placeholder { } }

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
	/// <summary>
	/// A device as the host sees it. The host listens to DefinitionChanged.
	/// </summary>
	public class BaseDriverEntity
	{
		public event EventHandler DefinitionChanged;

		public void RaiseDefinitionChangedEvent()
		{
			DefinitionChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
