/*
 * Decides whether a mouse-wheel hook should be active and keeps one installed or removed to match.
 * Wanted is true only if every condition allows it, and WheelHookLifecycle.Update applies that
 * result through an install factory while counting each outcome.
 */
using System;

namespace evveZo.Desktop;

internal static class WheelHookPolicy {
	/// <summary>
	/// Progman and WorkerW are the Windows desktop window classes.
	/// </summary>
	internal static bool IsDesktopClass(string className) => className is "Progman" or "WorkerW";
	internal static bool Wanted(bool supported, bool desktopForeground, bool overlayMode, bool foregroundFullscreen,
		bool locked, bool quitting) => supported && desktopForeground && !overlayMode && !foregroundFullscreen && !locked && !quitting;
}

internal sealed class WheelHookLifecycle : IDisposable {
	private readonly Func<IDisposable> install;
	private IDisposable? current;
	internal int Installs { get; private set; }
	internal int Uninstalls { get; private set; }
	internal int Failures { get; private set; }
	internal IDisposable? Current => current;
	internal bool Installed => current is not null;

	internal WheelHookLifecycle(Func<IDisposable> install) {
		this.install = install;
	}

	internal void Update(bool wanted) {
		if(wanted && current is null) {
			try {
				current = install();
				// A null result counts as neither an install nor a failure, and the next
				// Update(true) tries again.
				if(current is not null) Installs++;
			}
			catch(Exception error) when(error is not OutOfMemoryException) {
				current = null;
				Failures++;
			}
		}
		else if(!wanted && current is not null) {
			var hook = current;
			// Current is cleared before Dispose, so the hook counts as removed even if Dispose
			// throws.
			current = null;
			Uninstalls++;
			hook.Dispose();
		}
	}

	public void Dispose() {
		Update(false);
	}
}
