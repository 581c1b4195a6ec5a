namespace ReadTags
{
	using System;
	using System.IO;
	using SolreVia.Shell;

	/// <summary>
	/// Prints the tags of each file named on the command line, read through FileTagReaderService.
	/// </summary>
	public static class Program
	{
		private class ConsoleLogger : ILogger
		{
			public void WriteLine(string message)
			{
				Console.WriteLine(message);
			}

			public void WriteLine(Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
		}

		public static void Main(string[] args)
		{
			var service = new FileTagReaderService { Logger = new ConsoleLogger() };

			foreach (string path in args)
			{
				// The shell opens a folder by its full path only.
				bool hasData = service.ReadTags(Path.GetFullPath(path));

				Console.WriteLine($"{path}: {hasData}; tags: {string.Join(", ", service.Tags)}; rating: {service.RatingNum} {service.RatingString}; comments: {service.Comments}");
			}

			// The worker is a foreground thread: without this the program never ends.
			service.StopService();

			Console.WriteLine($"Runs: {service.RunCount}, time: {service.RunTime} ms");
		}
	}
}
