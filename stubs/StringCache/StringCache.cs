// Stand-in for the driver's hidden string table. It decodes nothing: kb(id) gives the key "kb" + id,
// and for each id that the driver passes to string.Format, one " {n}" slot per argument given there.
using System.Collections.Generic;
using System.Text;

public static class StringCache
{
	private static readonly Dictionary<int, int> slots = new Dictionary<int, int>
	{
		{ 751653163, 3 }, { 751696780, 1 }, { 751696878, 1 }, { 751696843, 3 }, { 751696439, 2 },
		{ 751696469, 2 }, { 751696562, 2 }, { 751695988, 8 }, { 751696126, 1 }, { 751697855, 1 },
		{ 751697803, 1 }, { 751697896, 1 }, { 751697875, 2 }, { 751697408, 2 }, { 751697519, 2 },
		{ 751697483, 1 }, { 751697585, 1 }, { 751697649, 1 }, { 751697279, 3 }, { 751697135, 1 },
		{ 751697103, 1 }, { 751690241, 5 }, { 751690494, 2 }, { 751690019, 2 }, { 751690007, 2 },
		{ 751690048, 1 }
	};

	public static string kb(int id)
	{
		StringBuilder key = new StringBuilder("kb").Append(id);
		slots.TryGetValue(id, out int count);
		for (int n = 0; n < count; n++)
		{
			key.Append(" {").Append(n).Append('}');
		}

		return key.ToString();
	}
}
