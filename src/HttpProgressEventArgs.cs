/*
 * Immutable progress data for an event: total length, bytes received, and a percentage fixed at
 * construction.
 */
using System;
namespace SymeLio
{

public class HttpProgressEventArgs : EventArgs
{
	public HttpProgressEventArgs(long content_length, long received_length)
	{
		ContentLength = content_length;
		ReceivedLength = received_length;
		// A zero length yields 0 instead of dividing by zero; 50 of 200 bytes yields 25.
		if (ContentLength != 0)
			Percent = (int)(100.0 * ReceivedLength / ContentLength);
		else
			Percent = 0;
	}

	public long ContentLength { get; private set; }

	public long ReceivedLength { get; private set; }

	public int Percent { get; private set; }
}

}
