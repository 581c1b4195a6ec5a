/*
 * Reads the keywords, rating and comment of one file through Windows Shell COM objects.
 * ReadFileTags clears the public results, then RunAndWait runs the shell work on a new STA thread
 * and waits up to MaxWaitTime milliseconds for it. The worker writes into locals captured by its
 * lambda, and these are copied to the fields only when it finishes in time. At the end of each
 * call the shell and folder objects are released and the fields set to null, and a timeout or any
 * exception also triggers FinalCleanup. The Grab and Split flags decide what is read and how
 * keywords become tags.
 */
namespace SolreVia.Shell
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Threading;
	using System.Runtime.InteropServices;
	using Shell32;

	public class FileTagReader : IDisposable
	{
		/// <summary>
		/// Held between the worker's run and the finally of ReadFileTags, which releases and clears
		/// both fields on every call.
		/// </summary>
		private Shell32.Shell _shell;
		private Shell32.Folder _folder;

		/// <summary>
		/// Column indexes for Folder.GetDetailsOf; this class passes only Rating, and Keywords and
		/// Comments are not used.
		/// </summary>
		public enum FileTagCodes : int
		{
			Keywords = 18,
			Rating = 19,
			Comments = 24
		}

		public ILogger Logger { get; set; }

		/// <summary>
		/// Milliseconds passed to Thread.Join as the wait for each read.
		/// </summary>
		public int MaxWaitTime { get; set; } = 10_000;  // 10 seconds

		private readonly List<string> _tags = new();
		private string _comments = string.Empty;
		private string _ratingString = string.Empty;
		/// <summary>
		/// Directory the cached folder was opened for, compared with the current file's directory
		/// using current-culture rules.
		/// </summary>
		private string _previousFolder = string.Empty;
		private bool _hasData;
		private int _ratingNum;
		private static char[] _hierarchicalKeywordSeparators = new char[] { '|' };

		public bool GrabKeywords { get; set; } = true;
		public bool GrabComments { get; set; } = true;
		public bool GrabRating { get; set; } = true;
		/// <summary>
		/// When true, a keyword such as "Places|Europe|Paris" yields three tags, "Places", "Europe"
		/// and "Paris".
		/// </summary>
		public bool SplitHierarchicalKeywords { get; set; } = true;

		/// <summary>
		/// Returns the same list instance on every call, which the next ReadFileTags clears and
		/// refills.
		/// </summary>
		public List<string> Tags
		{
			get { return _tags; }
		}

		public string Comments
		{
			get { return _comments; }
		}

		public bool HasData
		{
			get { return _hasData; }
		}

		public int RatingNum
		{
			get { return _ratingNum; }
		}

		public string RatingString
		{
			get { return _ratingString; }
		}

		/// <summary>
		/// FinalReleaseComObject drops every runtime reference the wrapper holds, not just one;
		/// each release is tried on its own and its exceptions are ignored, so a failing shell
		/// release still lets the folder be released.
		/// </summary>
		public void FinalCleanup()
		{
			try
			{
				if(_shell != null)
				{
					if (Marshal.IsComObject(_shell)) Marshal.FinalReleaseComObject(_shell);
					_shell = null!;
				}
			}
			catch { }

			try
			{
				if (_folder != null)
				{
					if (Marshal.IsComObject(_folder)) Marshal.FinalReleaseComObject(_folder);
					_folder = null!;
				}
			}
			catch { }
		}

		/// <summary>
		/// Returns true only when the worker ends within timeout; a timeout or an exception while
		/// starting or joining gives false.
		/// </summary>
		private bool RunAndWait(Action threadStart, int timeout)
		{
			try
			{
				var t = new Thread(new ThreadStart(() => {
					threadStart();
				}));

				// This is to create an STA (Single-Threaded Apartment) here, otherwise we won't be able to create an object to work with Widows Shell
				t.SetApartmentState(ApartmentState.STA);

				t.Start();

				// Join returns false on timeout; the worker may still be running at that point,
				// which is why the caller takes none of its objects or results after a false result.
				if (t.Join(timeout))
                {
					return true;
                }

				// our thread has not completed within the timeout, so we forcibly terminate it

				t.Abort();
				// On .NET Core Abort throws PlatformNotSupportedException, so there the catch
				// below logs that exception and this line is not reached; either way false is
				// returned.
				Logger?.WriteLine($"FileTagReader thread timed out after {timeout} ms.");	
			}
			catch (Exception ex)
			{
				Logger?.WriteLine("Exception in FileTagReader: " + ex.Message);
                Logger?.WriteLine(ex);
			}

			return false;
        }

		/// <summary>
		/// Results are read back through the properties after this returns; no exception escapes,
		/// as each is logged and turned into cleanup.
		/// </summary>
		public void ReadFileTags(string path)
		{
			Shell32.FolderItem2? fileItem = null;

			// Reset first so that a timeout, failure or missing file leaves empty results rather
			// than those of the previous file.
			_hasData = false;
			_tags.Clear();
			_comments = string.Empty;
			_ratingNum = 0;
			_ratingString = string.Empty;

			// Set by the worker or by the outer catches; when true, the finally also calls
			// FinalCleanup.
			bool bException = false;

			// The worker keeps its shell objects and results in these locals; they reach the fields
			// only when it ends in time, as Abort cannot stop a worker inside a COM call, nor any
			// worker on .NET Core.
			Shell32.Shell shell = _shell;
			Shell32.Folder folder = _folder;
			var resultTags = new List<string>();
			string resultComments = string.Empty, resultRatingString = string.Empty;
			int resultRatingNum = 0;
			bool resultHasData = false;

            try
            {
                if (!RunAndWait(() =>
                {
                    try
                    {
                        // we need to create a Shell object only once
                        if (shell == null)
                        {
                            // Created inside the worker so the COM object lives in the worker's
                            // STA apartment.
                            shell = new Shell32.Shell();
                        }

                        string directory = Path.GetDirectoryName(path)!;

                        // we now create a Folder object if it null
                        if (folder == null || string.Compare(_previousFolder, directory, StringComparison.CurrentCulture) != 0)
                        {
                            if (folder != null)
                            {
                                if (Marshal.IsComObject(folder)) Marshal.ReleaseComObject(folder);
                                folder = null!;
                            }

                            folder = shell.NameSpace(directory);

                            // NameSpace gives null when the directory cannot be opened; the read
                            // ends with no data and the caller's finally releases the shell.
                            if (folder == null)
                            {
                                return;
                            }

                            // Written straight to the field from the worker, unlike the other
                            // results, so it is updated even if the read later times out.
                            _previousFolder = directory;
                        }
                        

                        // ParseName returns a FolderItem; the cast to FolderItem2 is needed for
                        // ExtendedProperty, and a failed cast is caught by the general catch
                        // below.
                        fileItem = (Shell32.FolderItem2)folder.ParseName(Path.GetFileName(path));

                        if (fileItem == null)
                        {
                            Logger?.WriteLine("FileTagReader: Could not parse file name for " + Path.GetExtension(path));
                            return;
                        }

                        if (GrabKeywords)
                        {
                            // The variant comes back as an object, and the dynamic conversion
                            // turns a string array into string[] and a null into null.
                            string[]? keywords = (string[])(dynamic)fileItem.ExtendedProperty("System.Keywords");

                            if (keywords != null)
                            {
                                foreach (string keyword in keywords)
                                {
                                    // hierarchical keywords has '|' as the separator, in which case we create separated tags
                                    if (SplitHierarchicalKeywords)
                                    {
                                        // RemoveEmptyEntries drops the empty parts, so "A||B"
                                        // gives "A" and "B" rather than an empty tag between them.
                                        foreach (var keywordPart in keyword.Split(_hierarchicalKeywordSeparators, StringSplitOptions.RemoveEmptyEntries)) {
                                            resultTags.Add(keywordPart.Trim());
                                            resultHasData = true;
                                        }
                                    }
                                    else
                                    {
                                        resultTags.Add(keyword.Trim());
                                        resultHasData = true;
                                    }
                                }
                            }
                        }

                        if (GrabRating)
                        {
                            // A file with no rating gives null here, leaving the rating fields at
                            // their reset values.
                            int? ratingNum = (int?)(dynamic)fileItem.ExtendedProperty("System.Rating");

                            if (ratingNum != null)
                            {
                                resultRatingNum = (int)ratingNum;
                                // The display text of the rating column, not the number, so it
                                // depends on the shell's formatting.
                                resultRatingString = folder.GetDetailsOf(fileItem, (int)FileTagCodes.Rating);

                                // The rating text is also added as a tag, so Tags holds both
                                // keywords and this rating.
                                resultTags.Add(resultRatingString);
                                resultHasData = true;
                            }
                        }

                        if (GrabComments)
                        {
                            string? comments = (string)(dynamic)fileItem.ExtendedProperty("System.Comment");

                            if (comments != null)
                            {
                                resultComments = comments;
                                resultHasData = true;
                            }
                        }
                    }
                    catch (COMException cex)
                    {
                        // The worker writes this captured local, and the caller reads it after
                        // Join or in the finally.
                        bException = true;

                        Logger?.WriteLine("COM exception in FileTagReader: " + cex.Message);
                        Logger?.WriteLine(cex);
                    }
                    catch (ThreadAbortException tax)
                    {
                        // No bException here: an abort is already handled as a timeout by the
                        // caller.
                        Logger?.WriteLine("Thread aborted in FileTagReader: " + tax.Message);
                        // we do not want to do anything else - the thread has been stopped
                    }
                    catch (Exception ex)
                    {
                        bException = true;

                        Logger?.WriteLine("Exception in FileTagReader: " + ex.Message);
                        Logger?.WriteLine(ex);
                    }
                    finally
                    {
                        // The file item is released on every exit of the worker, including the
                        // early returns and the exceptions.
                        if (fileItem != null && Marshal.IsComObject(fileItem)) Marshal.ReleaseComObject(fileItem);
                    }
                }, this.MaxWaitTime))
                {
                    // Apparently we have to do manual cleanup if the thread has timed out
                    FinalCleanup();
                    Logger?.WriteLine("Reading tags for " + Path.GetExtension(path) + " timed out.");
                }
                else
                {
                    // Only reached when the worker ended in time, so these values are complete and
                    // no longer touched by another thread.
                    _shell = shell;
                    _folder = folder;
                    _tags.AddRange(resultTags);
                    _comments = resultComments;
                    _ratingNum = resultRatingNum;
                    _ratingString = resultRatingString;
                    _hasData = resultHasData;
                }
            }
			catch (COMException cex)
			{
				Logger?.WriteLine("COM exception in FileTagReader: " + cex.Message);
				Logger?.WriteLine(cex);
				bException = true;
			}
			catch (Exception ex)
			{
				Logger?.WriteLine("Exception in FileTagReader: " + ex.Message);
				Logger?.WriteLine(ex);
				bException = true;
			}
			finally
			{
				// Runs on every exit, so each call starts with no shell or folder and creates new
				// ones on its worker.
				try {
					if (_folder != null)
					{
						if (Marshal.IsComObject(_folder)) Marshal.ReleaseComObject(_folder);
						_folder = null!;
					}
				}
				catch(Exception ex)
				{
					Logger?.WriteLine("[ReadFileTags]: Exception on an attempt to release Folder COM object: " + ex.Message);
					Logger?.WriteLine(ex);
					bException = true;
				}

				try
				{
					if (_shell != null)
					{
						if (Marshal.IsComObject(_shell)) Marshal.ReleaseComObject(_shell);
						_shell = null!;
					}
				}
				catch (Exception ex)
				{
					Logger?.WriteLine("[ReadFileTags]: Exception on an attempt to release Shell COM object: " + ex.Message);
					Logger?.WriteLine(ex);
					bException = true;
				}

				// After an exception, FinalCleanup tries the releases again with
				// FinalReleaseComObject for any object left behind.
				if (bException)
				{
					FinalCleanup();
				}
			}
		}

		#region IDisposable Support

		private bool disposedValue;

		/// <summary>
		/// The disposing flag is not read; both paths only release the COM objects, once.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!this.disposedValue)
			{
				FinalCleanup();

				this.disposedValue = true;
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion
	}



}
