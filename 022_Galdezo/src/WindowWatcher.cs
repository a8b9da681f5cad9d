/*
 * Runs a background thread that tries to bring the main window to the foreground. It does this by
 * attaching to the foreground window's input thread and invoking SetForegroundWindow. Before and
 * after each attempt it calls SystemParametersInfo with the stored value.
 */
using System;
using System.Runtime.Versioning;
using System.Threading;

[SupportedOSPlatform("windows")]
internal static class WindowWatcher
{
	/// <summary>
	/// The thread object is created once, so starting it a second time throws ThreadStateException.
	/// </summary>
	private static readonly Thread serviceThread = new(Execute);
	/// <summary>
	/// Despite the name, this field holds the calling thread's id, which is later used for
	/// AttachThreadInput.
	/// </summary>
	private static uint Process = 0;
	private static int Port = 0;

	internal static void StartWatching(int port)
	{
		// If this call succeeds, no watching is needed and the thread never starts.
		if (Win32Interop.SystemParametersInfo(8193u, 0u, port, Win32Interop.NativeFlags.UpdateIniFile | Win32Interop.NativeFlags.SendChange))
		{
			return;
		}
		Port = port;
		Process = WindowThreads.GetCurrentThreadId();
		serviceThread.Start();
	}

	private static void Execute()
	{
		Galdezo.WebWindow.WebWindow window = AgentProgram.MainWindow;
		Action action = () =>
		{
			Win32Interop.SetForegroundWindow(window.Hwnd);
		};

		bool wait = false;
		IntPtr hwind;

		// Up to 120 rounds with a 500 ms pause between failures gives roughly a minute of retries.
		int retry = 120;

		while (!wait && retry-- >0)
		{
			while ((hwind = Win32Interop.GetForegroundWindow()) == nint.Zero)
			{
				Thread.Sleep(500);
			}

			uint process = Win32Interop.GetWindowThreadProcessId(hwind, out uint _);

			if (process != 0)
			{
				//Same as me?
				if (process == Process)
				{
					wait = Win32Interop.SystemParametersInfo(8193u, 0u, Port, Win32Interop.NativeFlags.UpdateIniFile | Win32Interop.NativeFlags.SendChange);
				}
				else if (Win32Interop.AttachThreadInput(process, Process, true))
				{
					try
					{
						window.Invoke(action);
					}
					finally
					{
						// Detaching in finally means the input queues are separated again even if
						// Invoke throws.
						Win32Interop.AttachThreadInput(process, Process, false);
					}
					wait = Win32Interop.SystemParametersInfo(8193u, 0u, Port, Win32Interop.NativeFlags.UpdateIniFile | Win32Interop.NativeFlags.SendChange);
				}
			}

			if (!wait)
			{
				Thread.Sleep(500);
			}
		}
	}
}
