/*
 * Declares a build status message queue with add, start, stop and processing controls.
 */
namespace Continua.Modules.Builds;

public interface IBuildStatusMessageQueue
{
	void Add(
		BuildStatusMessage buildStatusMessage);
	void EnableProcessing();
	void CompleteProcessing();
	void Start();
	void Stop();
}
