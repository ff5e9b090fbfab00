/*
 * Declares two handler signatures, each taking a sender and event args, for the start and the
 * completion of a compare task.
 */
using MakeDiffs;

namespace Ixnenex.MakeDiffs.Common
{
	internal delegate void OnCompareTaskStart_EventHandler(object sender, OnCompareTaskStartEventArgs e);

	internal delegate void OnCompareTaskComplete_EventHandler(object sender, OnCompareTaskCompleteEventArgs e);
}
