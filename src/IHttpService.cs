/*
 * Contract for sending bytes to a URL and getting bytes back, synchronously or via Begin/End, with
 * settable headers and last error text.
 */
using System;

namespace SymeLio
{

/// <summary>
/// Http服务
/// </summary>
public interface IHttpService
{
	string GetHeader(string header);
	void SetHeader(string header, string value);

	byte[] Invoke(string url, byte[] input_data);

	IAsyncResult BeginInvoke(string url, byte[] input_data, AsyncCallback callback, object state);

	byte[] EndInvoke(IAsyncResult ar);

	string GetLastErrorMessage();
}

}
