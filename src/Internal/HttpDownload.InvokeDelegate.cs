/*
 * Delegate matching Invoke, which BeginInvoke and EndInvoke use to run downloads asynchronously.
 */
using System.Threading;

namespace SymeLio.Internal
{
	internal partial class HttpDownload
	{
		private delegate bool InvokeDelegate(string url, string temp_file, CancellationToken cancel_token);
	}
}
