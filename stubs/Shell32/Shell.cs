// Stand-in for the Windows Shell's automation object (Shell.Application, a COM server), which Mono
// on Linux does not have. Plain managed classes with only the members that the project calls; a
// file's tags are read with TagLibSharp.
namespace Shell32
{
	using System.IO;

	public class Shell
	{
		/// <summary>
		/// A Folder for an existing directory, null otherwise.
		/// </summary>
		public Folder NameSpace(object vDir)
		{
			string directory = (string)vDir;

			return Directory.Exists(directory) ? new ShellFolder(directory) : null!;
		}
	}

	internal class ShellFolder : Folder
	{
		private const int RatingColumn = 19;

		private readonly string _directory;

		public ShellFolder(string directory)
		{
			_directory = directory;
		}

		public string Title
		{
			get { return Path.GetFileName(_directory); }
		}

		/// <summary>
		/// A FolderItem2 for a file that exists in this folder, null otherwise.
		/// </summary>
		public FolderItem ParseName(string bName)
		{
			string path = Path.Combine(_directory, bName);

			return File.Exists(path) ? new ShellFolderItem(path) : null!;
		}

		/// <summary>
		/// Only the rating column is known: "1 Star" or "N Stars", and "" when the file is not rated.
		/// </summary>
		public string GetDetailsOf(object vItem, int iColumn)
		{
			uint stars = iColumn == RatingColumn ? ((ShellFolderItem)vItem).Stars : 0;

			return stars == 0 ? string.Empty : stars == 1 ? "1 Star" : stars + " Stars";
		}
	}

	internal class ShellFolderItem : FolderItem2
	{
		// The shell's System.Rating for 1 to 5 stars.
		private static readonly uint[] _shellRatings = new uint[] { 1, 25, 50, 75, 99 };

		private readonly string[]? _keywords;
		private readonly string? _comment;

		public ShellFolderItem(string path)
		{
			Name = Path.GetFileName(path);

			try
			{
				using (var file = TagLib.File.Create(path))
				{
					var imageTag = file.Tag as TagLib.Image.ImageTag;

					_keywords = imageTag?.Keywords;
					uint rating = imageTag?.Rating ?? 0;
					Stars = rating <= 5 ? rating : 0;
					_comment = file.Tag.Comment;
				}
			}
			catch (TagLib.UnsupportedFormatException) { }
			catch (TagLib.CorruptFileException) { }
		}

		public string Name { get; set; }

		public uint Stars { get; }

		/// <summary>
		/// Null for a property that the file lacks, as the shell gives it.
		/// </summary>
		public object ExtendedProperty(string bstrPropName)
		{
			switch (bstrPropName)
			{
				case "System.Keywords":
					return _keywords?.Length > 0 ? _keywords : null!;
				case "System.Rating":
					return Stars > 0 ? _shellRatings[Stars - 1] : null!;
				case "System.Comment":
					return string.IsNullOrEmpty(_comment) ? null! : _comment!;
				default:
					return null!;
			}
		}
	}
}
