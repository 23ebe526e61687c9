/*
 * Factory contract that builds downloads and web services by strategy name, and reports network
 * speed and shutdown.
 */
using System;
using SymeLio.Internal;

namespace SymeLio
{

public interface IHttpSessionManager
{
	IHttpDownload CreateDownload(string strategy_name);

	IHttpService CreateWebService(string strategy_name);

	void Shutdown();

	double NetworkSpeed { get; }

	event EventHandler NetworkSpeedChanged;
}

}
