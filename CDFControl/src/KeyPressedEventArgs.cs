using System.Windows.Forms;

namespace CDFControl
{
	/// <summary>
	/// Defines the event arguments that are genetared when an hotkey is pressed	
	/// </summary>
	public class KeyPressedEventArgs : System.EventArgs
	{
		// Modifier
		private ModifierKeys _modifier;

		// Key
		private Keys _key;

		/// <summary>
		/// Internal, so only this assembly creates these arguments; the values are read-only
		/// afterwards.
		/// </summary>
		internal KeyPressedEventArgs(ModifierKeys modifier, Keys key)
		{
			_modifier = modifier;
			_key = key;
		}

		public ModifierKeys Modifier
		{
			get { return _modifier; }
		}

		public Keys Key
		{
			get { return _key; }
		}
	}
}
