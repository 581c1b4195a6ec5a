/*
 * Tests for FileTagReader and FileTagReaderService that copy a blank JPEG into folders under a
 * random temporary root, write XMP tags into some copies with TagLib, and check the tags, rating,
 * comments and HasData that a read reports. xUnit makes a new instance for each test, so every
 * test gets its own root and logger, and Dispose deletes that root with everything in it.
 * ListLogger keeps the logged messages, so a test can check for texts such as "Could not parse
 * file name" or "timed out".
 */
namespace SolreVia.Tests
{
	using System;
	using System.Collections.Concurrent;
	using System.Diagnostics;
	using System.IO;
	using SolreVia.Shell;
	using Xunit;

	public class FileTagReaderTests : IDisposable
	{
		private readonly string _root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private readonly ListLogger _logger = new();

		public void Dispose()
		{
			Directory.Delete(_root, true);
		}

		/// <summary>
		/// Copies the blank JPEG into folder under a fresh temporary root and writes the given tags
		/// into its XMP; with no arguments the copy stays untagged.
		/// </summary>
		private string Photo(string folder, string name, string[]? keywords = null, uint? rating = null, string? comment = null)
		{
			string directory = Path.Combine(_root, folder);
			string path = Path.Combine(directory, name);
			Directory.CreateDirectory(directory);
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "blank.jpg"), path);

			// The XMP tag is added only when some tag is given, so a call with no tag arguments
			// leaves the copy as untagged as the blank file.
			if (keywords != null || rating != null || comment != null)
			{
				using (var file = (TagLib.Image.File)TagLib.File.Create(path))
				{
					// Passing true creates the XMP tag if the file lacks one, so the ImageTag
					// setters below have a tag to write into.
					file.GetTag(TagLib.TagTypes.XMP, true);
					file.ImageTag.Keywords = keywords ?? new string[0];
					file.ImageTag.Rating = rating;
					file.ImageTag.Comment = comment;
					file.Save();
				}
			}

			return path;
		}

		private string TaggedPhoto(string folder)
		{
			// The second keyword has an empty segment and padded spaces, so a read must split on
			// '|', trim the parts and drop empty ones to give "a" and "b".
			return Photo(folder, "tagged.jpg", new[] { "Places|Europe|Rome", "a|| b " }, 4, "At the Forum");
		}

		private FileTagReader Reader()
		{
			return new FileTagReader { Logger = _logger };
		}

		[Fact]
		public void ReadsKeywordsRatingAndComments()
		{
			using var reader = Reader();

			reader.ReadFileTags(TaggedPhoto("a"));

			Assert.True(reader.HasData);
			Assert.Equal(new[] { "Places", "Europe", "Rome", "a", "b", "4 Stars" }, reader.Tags);
			// The stub shell maps 4 stars to System.Rating 75, and the rating text is also added
			// as the last tag.
			Assert.Equal(75, reader.RatingNum);
			Assert.Equal("4 Stars", reader.RatingString);
			Assert.Equal("At the Forum", reader.Comments);
		}

		[Fact]
		public void SwitchesLeaveTheirPartOut()
		{
			string path = Photo("a", "one.jpg", new[] { "Places|Europe|Rome" }, 1, "note");
			using var reader = Reader();

			reader.SplitHierarchicalKeywords = false;
			reader.ReadFileTags(path);
			Assert.Equal(new[] { "Places|Europe|Rome", "1 Star" }, reader.Tags);

			reader.GrabKeywords = false;
			reader.ReadFileTags(path);
			Assert.Equal(new[] { "1 Star" }, reader.Tags);

			reader.GrabRating = false;
			reader.ReadFileTags(path);
			Assert.Empty(reader.Tags);
			Assert.Equal(0, reader.RatingNum);
			Assert.Equal("note", reader.Comments);
			// The comment alone still counts as data, so HasData goes false only once all three
			// parts are switched off.
			Assert.True(reader.HasData);

			reader.GrabComments = false;
			reader.ReadFileTags(path);
			Assert.Equal(string.Empty, reader.Comments);
			Assert.False(reader.HasData);
		}

		[Fact]
		public void FilesWithoutTagsGiveNoData()
		{
			string tagged = TaggedPhoto("a");
			string untagged = Photo("b", "untagged.jpg");
			using var reader = Reader();

			// The tagged file is read before each case, so a passing case shows that the earlier
			// values were cleared and not left over.
			foreach (string path in new[] { untagged, Path.Combine(_root, "a", "missing.jpg"), Path.Combine(_root, "nowhere", "x.jpg") })
			{
				reader.ReadFileTags(tagged);
				Assert.True(reader.HasData);

				reader.ReadFileTags(path);

				Assert.False(reader.HasData, path);
				Assert.Empty(reader.Tags);
				Assert.Equal(string.Empty, reader.Comments);
				Assert.Equal(0, reader.RatingNum);
				Assert.Equal(string.Empty, reader.RatingString);
			}

			Assert.Contains(_logger.Lines, line => line.Contains("Could not parse file name"));
		}

		[Fact]
		public void ReadThatOutlastsMaxWaitTimeGivesNoData()
		{
			// Opening a FIFO blocks until something writes to it, so this read never ends by itself.
			string path = Path.Combine(Directory.CreateDirectory(_root).FullName, "fifo.jpg");
			// mkfifo needs a Unix-like system.
			Process.Start("mkfifo", path).WaitForExit();
			using var reader = Reader();
			// A zero wait makes the reader give up on the blocked read at once.
			reader.MaxWaitTime = 0;

			reader.ReadFileTags(path);

			Assert.False(reader.HasData);
			Assert.Contains(_logger.Lines, line => line.Contains("timed out"));
		}

		[Fact]
		public void ServiceReadsFilesInTurnUntilStopped()
		{
			string one = TaggedPhoto("a");
			string two = Photo("b", "two.jpg", new[] { "Sea" });
			string untagged = Photo("b", "untagged.jpg");
			var service = new FileTagReaderService { Logger = _logger };

			Assert.True(service.ReadTags(one));
			Assert.Equal("At the Forum", service.Comments);
			Assert.True(service.ReadTags(two));
			Assert.Equal(new[] { "Sea" }, service.Tags);
			Assert.False(service.ReadTags(untagged));
			Assert.Empty(service.Tags);
			Assert.Equal(3, service.RunCount);

			// StopService ends the worker thread, which would otherwise keep the test process
			// alive.
			service.StopService();
		}

		private class ListLogger : ILogger
		{
			// An aborted read may still log while a test looks through the lines.
			public ConcurrentQueue<string> Lines { get; } = new();

			public void WriteLine(string message)
			{
				Lines.Enqueue(message);
			}

			public void WriteLine(Exception ex)
			{
				Lines.Enqueue(ex.Message);
			}
		}
	}
}
