/*
 * Log sink the tag readers write messages and exceptions to.
 */
namespace SolreVia.Shell;

using System;

public interface ILogger
{
	void WriteLine(string message);

	void WriteLine(Exception ex);
}
