// Stand-in for the Vantage controller: the console program. Arguments: [project.xml path].
// Standard input: "press <vid>", "level <vid> <0-100>", "quit".
using System.Globalization;

namespace VantageController;

public static class Program
{
	public static void Main(string[] args)
	{
		string path = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "project.xml");
		using var controller = new VantageControllerStandIn(path);
		controller.Start();
		Console.WriteLine("Listening on " + controller.Endpoints);

		string line;
		while ((line = Console.ReadLine()) != null)
		{
			string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			if (w.Length == 0) continue;
			if (w[0] == "quit") break;
			bool done = w[0] == "press" && w.Length == 2 && int.TryParse(w[1], out int vid) ? controller.Press(vid)
				: w[0] == "level" && w.Length == 3 && int.TryParse(w[1], out vid)
					&& double.TryParse(w[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double level) && controller.SetLevel(vid, level);
			Console.WriteLine(done ? "ok" : "? press <vid> | level <vid> <0-100> | quit");
		}
	}
}
