/*
 * Disposable contract reporting whether event handling is enabled, overall and for insert or
 * update events.
 */
using System;

internal interface IEventHandlerState : IDisposable
{
	bool IsEnabled { get; }

	bool IsEnabledForInsertOrUpdateEvents { get; }
}
