/*
 * Contract for downloading a URL to a temporary file, either synchronously or via a Begin/End
 * pair, with cancellation, progress events, resulting bytes and last error text.
 */
using System;
using System.Threading;

namespace SymeLio
{

/// <summary>
/// 下载文件
/// </summary>
public interface IHttpDownload
{
	event EventHandler<HttpProgressEventArgs> ProgressChanged;

	bool Invoke(string url, string temp_file, CancellationToken cancel_token);

	IAsyncResult BeginInvoke(string url, string temp_file, CancellationToken cancel_token, AsyncCallback callback, object state);

	bool EndInvoke(IAsyncResult ar);

	byte[] GetDownloadedData();

	string GetLastErrorMessage();
}

}
