/*
 * Builds downloads and web services from named strategies, handing itself to each, and keeps a
 * shutdown flag plus a running throughput average raised through NetworkSpeedChanged.
 */
using System;

namespace SymeLio.Internal
{

class HttpSessionManager : IHttpSessionManager
{
	public IHttpDownload CreateDownload(string strategy_name)
	{
        HttpStrategyConfiguration strategy = Configurator.GetStrategy(strategy_name);
		if (strategy == null)
			throw new InvalidOperationException("Strategy '" + strategy_name + "' not found.");
		return new HttpDownload(this, strategy);
	}

	public IHttpService CreateWebService(string strategy_name)
	{
        HttpStrategyConfiguration strategy = Configurator.GetStrategy(strategy_name);
		if (strategy == null)
			throw new InvalidOperationException("Strategy '" + strategy_name + "' not found.");
		return new HttpWebService(this, strategy);
	}

	/// <summary>
	/// Only sets a flag that IsShutingdown reports; this method stops nothing itself.
	/// </summary>
	public void Shutdown()
	{
		_shutingdown = true;
	}

	public bool IsShutingdown
	{
		get { return _shutingdown; }
	}

	public void IncHttpReceivedBytes(int duration_ms_this_time, int readed_bytes_this_time)
	{
		long used_ms, bytes;
		// Totals are updated and read together under one lock, so the rate uses a matching pair.
		lock (this)
		{
			_totalUsedMilliseconds += duration_ms_this_time;
			_totalReadedBytes += readed_bytes_this_time;
			used_ms = _totalUsedMilliseconds;
			bytes = _totalReadedBytes;
		}

		if (used_ms > 0)
		{
			// Cumulative bytes per second over all reported reads, e.g. 500000 bytes in 2000 ms
			// gives 250000.
			int v = (int)(bytes * 1000 / used_ms);
			if (v != _networkSpeed)
			{
				_networkSpeed = v;
				// Copying the handler first avoids a null call if the last subscriber leaves
				// between check and invoke.
				EventHandler eh = NetworkSpeedChanged;
				if (eh != null)
					eh(this, EventArgs.Empty);
			}
		}
	}

	public double NetworkSpeed
	{
		get { return _networkSpeed; }
	}

	public event EventHandler NetworkSpeedChanged;

	private volatile bool _shutingdown;

	private volatile int _networkSpeed;
	private long _totalReadedBytes;
	private long _totalUsedMilliseconds;
}

}
