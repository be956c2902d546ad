/*
 * Checks whether enough physical memory is free to start, and if not builds a message form that
 * reports the shortfall. The static SufficientMemory property asks the OS through the CoreDll
 * GlobalMemoryStatus P/Invoke and compares the free bytes against MIN_MEMORY megabytes. When the
 * check fails, the constructor builds the controls in code, fills in the available megabytes and
 * centers the controls horizontally. The form closes from its Exit button on PocketPC, or as soon
 * as it loses activation on DesktopW32.
 */
namespace ValsaVio.Client
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;
	using System.Runtime.InteropServices;

	/// <summary>
	/// This class is used to check if physical memory available
	/// is > 10 MB. If it is less the application says so and quits.
	/// </summary>
	public class MemoryCheckForm : Form
	{
		#region Private fields

		/// <summary>
		/// Threshold in megabytes; SufficientMemory compares it against 10 * 1048576 = 10,485,760
		/// bytes.
		/// </summary>
		private const int MIN_MEMORY = 10;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.TextBox MemoryMsg1;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.TextBox MemoryMsg2;

		#endregion

		#region external methods

		[DllImport("CoreDll.dll", EntryPoint="GlobalMemoryStatus")]
		private static extern void GlobalMemoryStatus(ref MEMORYSTATUS lpBuffer);

		/// <summary>
		/// Fields are unsigned 32-bit values in the order GlobalMemoryStatus fills them, so they
		/// must not be reordered.
		/// </summary>
		internal struct MEMORYSTATUS 
		{ 
			internal uint dwLength; 
			internal uint dwMemoryLoad; 
			internal uint dwTotalPhys; 
			internal uint dwAvailPhys; 
			internal uint dwTotalPageFile; 
			internal uint dwAvailPageFile; 
			internal uint dwTotalVirtual; 
			internal uint dwAvailVirtual; 
		} 

		#endregion

		#region Properties

		private static int AvailPhysicalMemory
		{
			get
			{
				MEMORYSTATUS memSts = new MEMORYSTATUS(); 
				GlobalMemoryStatus(ref memSts); 
				// The uint is round-tripped through its string form to get an int byte count.
				return int.Parse(memSts.dwAvailPhys.ToString());
			}
		}
		#endregion

		#region Public static properties and methods

		/// <summary>
		/// Start valsavio only if this is true
		/// </summary>
		public static bool SufficientMemory
		{
			get 
			{
				int mmByte = 1048576;
				// For example, 9,437,184 free bytes is below 10,485,760, so this returns false.
				if (AvailPhysicalMemory < (MIN_MEMORY * mmByte))
					return false;
				else
					return true;
			}
		}

		#endregion

		public MemoryCheckForm()
		{
			InitializeComponent();
			// The controls are created here rather than in InitializeComponent, so this must run
			// before any of the lines below touch MemoryMsg1, MemoryMsg2 or pictureBox1.
			BuildMemoryForm();

			int mmByte = 1048576;
			// The integer division already drops the remainder, so 7,864,320 bytes gives 7 MB.
			int availableMemory = (int) Math.Floor((double) (AvailPhysicalMemory / mmByte));
			MemoryMsg1.Text = "Welreto requires " + MIN_MEMORY + 
				" MB of available RAM and only " + availableMemory + " MB is available."; 			
			MemoryMsg2.Text = "Try to free up some memory by exiting other programs " +
				"and try running Welreto again.";

			int appWidth = this.ClientRectangle.Width;
			// Centers each control with x = appWidth/2 - width/2; for example, a 240 pixel client
			// and a 200 pixel box give x = 20.
			pictureBox1.Location = new Point((appWidth/2) - (pictureBox1.Width)/2, pictureBox1.Location.Y); 
			MemoryMsg1.Location = new Point((appWidth/2) - (MemoryMsg1.Width)/2, MemoryMsg1.Location.Y); 
			MemoryMsg2.Location = new Point((appWidth/2) - (MemoryMsg2.Width)/2, MemoryMsg2.Location.Y); 
			// button1 is only created on PocketPC and stays null elsewhere, so it may only be
			// touched under this check.
			if (PlatformDetector.Platform == Platform.PocketPC)
				button1.Location = new Point((appWidth/2) - (button1.Width)/2, button1.Location.Y); 
			// Desktop has no Exit button, so switching away from the form closes it instead.
			if (PlatformDetector.Platform == Platform.DesktopW32)
				this.Deactivate += new EventHandler(MemoryCheckForm_Deactivate);
			
		}
		private void MemoryCheckForm_Deactivate(object sender, System.EventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
		}
		#endregion

		void BuildMemoryForm()
		{
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.MemoryMsg1 = new System.Windows.Forms.TextBox();
			this.MemoryMsg2 = new System.Windows.Forms.TextBox();
			if (PlatformDetector.Platform == Platform.PocketPC)
				this.button1 = new System.Windows.Forms.Button();

			this.pictureBox1.Image = Program.GetBitmap("splash");
			this.pictureBox1.Location = new System.Drawing.Point(70, 3);
			this.pictureBox1.Size = new System.Drawing.Size(100, 101);

			this.MemoryMsg1.BackColor = System.Drawing.Color.Black;
			this.MemoryMsg1.ForeColor = System.Drawing.Color.White;
			// The message box is placed and sized per platform, and it keeps whatever defaults it
			// has on any other platform.
			if (PlatformDetector.Platform == Platform.PocketPC)
				this.MemoryMsg1.Location = new System.Drawing.Point(20, 108);
			else if (PlatformDetector.Platform == Platform.DesktopW32)
				this.MemoryMsg1.Location = new System.Drawing.Point(0, 108);
			this.MemoryMsg1.Multiline = true;
			if (PlatformDetector.Platform == Platform.PocketPC)
				this.MemoryMsg1.Size = new System.Drawing.Size(200, 40);
			else if (PlatformDetector.Platform == Platform.DesktopW32)
				this.MemoryMsg1.Size = new System.Drawing.Size(240, 80);

			this.MemoryMsg2.BackColor = System.Drawing.Color.Black;
			this.MemoryMsg2.ForeColor = System.Drawing.Color.White;
			this.MemoryMsg2.Location = new System.Drawing.Point(20, 142);
			this.MemoryMsg2.Multiline = true;
			this.MemoryMsg2.Size = new System.Drawing.Size(200, 60);
			// On desktop the first message box is disabled, so it cannot be focused or edited.
			if (PlatformDetector.Platform == Platform.DesktopW32)
				this.MemoryMsg1.Enabled = false;
			if (PlatformDetector.Platform == Platform.PocketPC)
			{
				this.button1.BackColor = System.Drawing.Color.Black;
				this.button1.ForeColor = System.Drawing.Color.White;
				this.button1.Location = new System.Drawing.Point(95, 192);
				this.button1.Size = new System.Drawing.Size(50, 20);
				this.button1.Text = "Exit";
				this.button1.Click += new System.EventHandler(this.button1_Click);
			}

			this.BackColor = System.Drawing.Color.Black;
			if (PlatformDetector.Platform == Platform.PocketPC)
				this.Controls.Add(this.button1);
			this.Controls.Add(this.MemoryMsg2);
			this.Controls.Add(this.MemoryMsg1);
			this.Controls.Add(this.pictureBox1);

			if(PlatformDetector.Platform != Platform.DesktopW32)
				this.MinimizeBox = false;

			this.Text = "Welreto Memory Check"; 
		}

		private void button1_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}
	}
}
