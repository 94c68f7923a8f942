/*
 * Contract for passing a list of command-line arguments to the application, answered by an
 * asynchronous bool.
 */
using System.Threading.Tasks;
using System.Collections.Generic;

namespace TormeRa.Controls
{
	public interface ISingleInstanceApp
	{
		Task<bool> SignalExternalCommandLineArgs(IList<string> args);
	}
}
