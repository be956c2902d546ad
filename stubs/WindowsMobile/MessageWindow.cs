// Stand-in for Microsoft.WindowsCE.Forms.MessageWindow and Message (.NET Compact Framework): a
// hidden window whose WndProc receives what is sent to its Hwnd, built on a Windows Forms
// NativeWindow.
using System;

namespace Microsoft.WindowsCE.Forms
{
	public struct Message
	{
		public int Msg;
		public IntPtr WParam;
		public IntPtr LParam;
		public IntPtr Result;
	}

	public class MessageWindow
	{
		readonly Window _window;

		public MessageWindow()
		{
			System.Windows.Forms.CreateParams cp = new System.Windows.Forms.CreateParams();
			cp.Caption = "";
			_window = new Window(this);
			_window.CreateHandle(cp);
		}

		public IntPtr Hwnd
		{
			get { return _window.Handle; }
		}

		protected virtual void WndProc(ref Message m)
		{
			System.Windows.Forms.Message wm = System.Windows.Forms.Message.Create(Hwnd, m.Msg, m.WParam, m.LParam);
			_window.Default(ref wm);
			m.Result = wm.Result;
		}

		sealed class Window : System.Windows.Forms.NativeWindow
		{
			readonly MessageWindow _owner;

			internal Window(MessageWindow owner)
			{
				_owner = owner;
			}

			internal void Default(ref System.Windows.Forms.Message m)
			{
				base.WndProc(ref m);
			}

			protected override void WndProc(ref System.Windows.Forms.Message m)
			{
				Message msg = new Message();
				msg.Msg = m.Msg;
				msg.WParam = m.WParam;
				msg.LParam = m.LParam;
				_owner.WndProc(ref msg);
				m.Result = msg.Result;
			}
		}
	}
}
