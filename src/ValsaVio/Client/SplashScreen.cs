/*
 * Shows a startup splash window with a foreword image, then plays a short flower animation and
 * leaves a closing image on screen. All bitmaps are loaded from the ValsaVioApp.Resource resources
 * when the splash is constructed. Show must come before AnimateFlower, because the animation
 * starts by removing the foreword control that Show added. Frames are swapped on the calling
 * thread with Application.DoEvents, so each frame gets painted without a separate message loop.
 */
namespace ValsaVio.Client
{
	using System;
	using System.Drawing;
	using System.Reflection;
	using System.Resources;
	using System.Threading;
	using System.Windows.Forms;

	/// <summary>
	/// This class implements the Hall SplashScreen.
	/// </summary>
	public class SplashScreen
	{
		class SplashForm: Form
		{
			private BitmapControl _foreward;
			private BitmapControl[] _bloom;
			private BitmapControl _afterward;

			internal static Bitmap GetBitmap(string name)
			{
				ResourceManager manager = new ResourceManager("ValsaVioApp.Resource", typeof(ValsaVioForm).Assembly);
				object bitmap = manager.GetObject(name);			
				return (Bitmap) bitmap;
			}

			private System.ComponentModel.IContainer components = null;
			
			/// <summary>
			/// Constructor
			/// </summary>
			public SplashForm()
			{
				InitializeComponent();				
				_bloom = new BitmapControl[9];
				for (int i = 0; i < 9; i++)
				{
					// Frames are named bloom_01 through bloom_09, taken from i + 1. Every frame is
					// centered using the size of the first one, so all frames are assumed to share
					// its dimensions.
					_bloom[i] = new BitmapControl(GetBitmap("bloom_0" + (i + 1)));
					_bloom[i].Left = (base.Width - _bloom[0].Width) / 2;
					_bloom[i].Top = (base.Height - _bloom[0].Height) / 2;
				}
				_foreward = new BitmapControl(GetBitmap("foreward"));
				_foreward.Left = _bloom[0].Left;
				// The foreword image sits 8 pixels above the bloom frames, while the closing image
				// lines up with them exactly.
				_foreward.Top = _bloom[0].Top - 8;
				_afterward = new BitmapControl(GetBitmap("afterward"));
				_afterward.Left = _bloom[0].Left;
				_afterward.Top = _bloom[0].Top;				
				Focus();
			}

			public void ShowHelp()
			{
				Controls.Add(_foreward);
				// For some reason had to do this thrice in a desktop mode
				Application.DoEvents();
				Controls.Remove(_foreward);
				Controls.Add(_foreward);
				Application.DoEvents();
				Controls.Remove(_foreward);
				Controls.Add(_foreward);
				Application.DoEvents();
			}

			public void AnimateFlower()
			{
				/// Change to _bloom[0]						
				Controls.Remove(_foreward);
				Controls.Add(_bloom[0]);
				Application.DoEvents();
				// Eight swaps replace frame cCount with cCount + 1, so frames 0 through 8 all
				// appear, about 100 ms apart.
				for (int cCount = 0; cCount < 8; cCount++)
				{
					Thread.Sleep(100);
					Controls.Remove(_bloom[cCount]);
					Controls.Add(_bloom[cCount + 1]);
					Application.DoEvents();
				}
				Thread.Sleep(100);
				Controls.Remove(_bloom[8]);
				Controls.Add(_afterward);
				Application.DoEvents();
			}

			protected void OnActivated(Object sender, System.EventArgs e)
			{
			}

			protected override void Dispose(bool disposing)
			{
				if (disposing)
				{
					if (components != null)
					{
						components.Dispose();
					}
				}
				base.Dispose(disposing);
			}

			private void InitializeComponent()
			{
				this.BackColor = System.Drawing.Color.Black;
				this.ClientSize = new System.Drawing.Size(180, 180);
				this.Text = "Welreto";

				Activated += new EventHandler(OnActivated);				
			}
		}

		public class BitmapControl: Control
		{
			private Bitmap _bitmap;

			public BitmapControl(Bitmap bitmap)
			{
				_bitmap = bitmap;
				// The control sizes itself to its bitmap, so a name that GetBitmap cannot find
				// gives null and throws here.
				Width = bitmap.Width;
				Height = bitmap.Height;
			}

			private void OnFocus(
				Object sender,
				System.EventArgs e)
			{
				Parent.Focus();
			}
			protected override void OnPaint(PaintEventArgs pe)
			{
				pe.Graphics.DrawImage(_bitmap, 0, 0);
			}
			/// <summary>
			/// Leaving this empty skips the background erase, so only the bitmap is drawn.
			/// </summary>
			protected override void OnPaintBackground(PaintEventArgs pe)
			{				
			}
		}

		public SplashScreen()
		{			
			_SplashForm = new SplashForm();
		}

		public void Show()
		{
			_SplashForm.Show();
			_SplashForm.ShowHelp();
		}

		public void AnimateFlower()
		{
			_SplashForm.AnimateFlower();
		}

		public void Close()
		{
			_SplashForm.Close();
		}
				
		SplashForm _SplashForm;
	}
}
