using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CDFControl
{
	/// <summary>
	/// Encapsulates a shortcut key and a component to set and unset hot keys
	/// NOTICE: any shortcut key must be disposed in order to unregister the shortcut key mode!
	/// </summary>
	public sealed class KeyboardHook : IDisposable
	{
		public event EventHandler<KeyPressedEventArgs> KeyPressed;

		#region Native methods

		[DllImport("user32.dll")]
		private static extern bool RegisterHotKey(
			IntPtr hWnd,
			int id,
			uint fsModifiers,
			uint vk);

		[DllImport("user32.dll")]
		private static extern bool UnregisterHotKey(
			IntPtr hWnd,
			int id);

		[DllImport("user32.dll")]
		public static extern IntPtr PostMessage(
			IntPtr hWnd,
			uint Msg,
			IntPtr wParam,
			IntPtr lParam
			);

		#endregion

		/// <summary>
		/// Emulates a key stroke.
		/// </summary>
		/// <param name="hWnd">The handle to the window that has to receive the keystroke</param>
		/// <param name="key">The key to press</param>
		public static void SendKeystroke(IntPtr hWnd, Keys key)
		{
			// PostMessage returns without waiting, so the target window handles the keystroke
			// later.
			PostMessage(hWnd, 0x0100, (IntPtr)(int)key, IntPtr.Zero); // WM_KEYDOWN
			PostMessage(hWnd, 0x0101, (IntPtr)(int)key, IntPtr.Zero); // WM_KEYUP
		}

		#region Closures

		/// <summary>Inner clas: helper window to process hot key messages</summary>
		private class Window : NativeWindow, IDisposable
		{
			#region Constructor

			/// <summary>
			/// Creates an instance of the inner window, oversetting the default handle
			/// </summary>
			public Window()
			{
				// Default parameters create a hidden window whose handle only serves as the target
				// for hotkey messages. The empty caption is for Mono's X11 driver, which cannot
				// title a window with a null caption.
				CreateParams createParams = new CreateParams();
				createParams.Caption = string.Empty;
				this.CreateHandle(createParams);
			}

			#endregion

			public event EventHandler<KeyPressedEventArgs> KeyPressed;

			/// <summary>
			/// Intercept the windows proc messages
			/// </summary>
			/// <param name="m">The window message to intercept</param>
			protected override void WndProc(ref Message m)
			{
				base.WndProc(ref m);

				//Check the current message is for an hotkey
				if (m.Msg == WM_HOTKEY)
				{
					//Recover the key portion
					Keys key = (Keys)(((int)m.LParam >> 16) & 0xFFFF);
					// WM_HOTKEY packs the modifiers in the low word of lParam and the virtual key
					// in the high word.
					ModifierKeys modifier = (ModifierKeys)((int)m.LParam & 0xFFFF);

					//If there is anyone subscribed to the delegate, psss the hook up
					if (KeyPressed != null)
					{
						KeyPressed(this, new KeyPressedEventArgs(modifier, key));
					}
				}
			}

			public void Dispose()
			{
				DestroyHandle();
			}

			private static int WM_HOTKEY = 0x0312;
		}

		#endregion

		#region Private fields

		//Define the window
		Window _window = new Window();

		//Define unique register key id counter
		int _currentId;

		#endregion

		#region Constructor

		// Register the event handler
		public KeyboardHook()
		{
			// Re-raises the inner window's event so subscribers see this KeyboardHook as the
			// sender.
			this._window.KeyPressed += delegate (object sender, KeyPressedEventArgs args)
			{
				if (KeyPressed != null)
					KeyPressed(this, args);
			};
		}

		#endregion

		/// <summary>
		/// Registers the hot key, specifying a modifier and the hot key
		/// </summary>
		/// <param name="modifier">The modifier of the hotkey</param>
		public void RegisterHotKey(ModifierKeys modifier, Keys key)
		{
			// Increment the counter
			_currentId++;

			// Regsiter the hot key.
			if (RegisterHotKey(_window.Handle, _currentId, (uint)modifier, (uint)key) == false)
			{
				// Failure, for example when another application already holds the combination, is
				// only written to the console.
				Console.WriteLine("Can't register Hot key for {0}", key);
			}
		}
		/// <summary>
		/// Unregisters all registered Hovkeys and disposes the helper window
		/// </summary>
		public void Dispose()
		{
			//Unregister all the registered hot keys.
			for (int i = _currentId; i > 0; i--)
			{
				// Each call to RegisterHotKey used the next id starting at 1, so ids 1 to
				// _currentId cover every registration.
				UnregisterHotKey(_window.Handle, i);
			}

			//Dispose the helper inner window
			_window.Dispose();
		}
	}
}
