/*
 * Startup memory gate. SufficientMemory reads available physical RAM through the Windows CE
 * GlobalMemoryStatus call and compares it with MIN_MEMORY megabytes. When the check fails, the
 * caller shows this form. The form states the required and available megabytes, centers its
 * controls horizontally and closes on its Exit button.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace ValsaVio.Client
{
	public class MemoryCheckForm : System.Windows.Forms.Form
	{
        //Determines how much memory we need to operate Welreto comfortable - welreto
        //will not run if available memory is below this value
        private const int MIN_MEMORY = 10;

        /// <summary>
        /// GlobalMemoryStatus fills the MEMORYSTATUS passed by reference, so the struct's field
        /// order and uint sizes follow the native structure and must not be reordered.
        /// </summary>
        [DllImport("CoreDll.dll", EntryPoint = "GlobalMemoryStatus")]
        private static extern void GlobalMemoryStatus(ref MEMORYSTATUS lpBuffer);

        internal struct MEMORYSTATUS{
            internal uint dwLength;
            internal uint dwMemoryLoad;
            internal uint dwTotalPhys;
            internal uint dwAvailPhys;
            internal uint dwTotalPageFile;
            internal uint dwAvailPageFile;
            internal uint dwTotalVirtual;
            internal uint dwAvailVirtual;
        }
        private static int AvailPhysicalMemory{
            get {
                MEMORYSTATUS mem = new MEMORYSTATUS();
                GlobalMemoryStatus(ref mem);
                // The uint is converted through its decimal text, so a value above int.MaxValue
                // (about 2 GB) makes int.Parse throw OverflowException.
                return int.Parse(mem.dwAvailPhys.ToString());
            }
        }
        /// <summary>
        /// Brief check to ensure that we have sufficient memory to run Welreto
        /// </summary>
        public static bool SufficientMemory{
            get {
                int megabyte = 1024 * 1024;
                // The threshold is 10 * 1,048,576 = 10,485,760 bytes; any smaller available amount
                // fails the check.
                if (MemoryCheckForm.AvailPhysicalMemory < (MemoryCheckForm.MIN_MEMORY * megabyte))
                    return false;
                else return true;
            }
        }
        public MemoryCheckForm()
		{
			InitializeComponent();

            int megabyte = 1024 * 1024;
		    // The integer division already truncates before Math.Floor: 15,000,000 / 1,048,576
		    // gives 14.
		    int availableMemory = (int) Math.Floor((double)(MemoryCheckForm.AvailPhysicalMemory / megabyte));
            this.MemoryMsg1.Text = "Welreto requires " + MemoryCheckForm.MIN_MEMORY + " MB of available RAM and only " + availableMemory + " MB is available.";
            this.MemoryMsg2.Text = "Try to free up some memory by exiting other programs and try running Welreto again.";

            //resize controls so they are centered
            int newX = this.ClientRectangle.Width;
            // Each control's X becomes half the client width minus half its own width; with a
            // 240-pixel client and the 100-pixel picture, X = 120 - 50 = 70.
            this.pictureBox1.Location = new Point((newX / 2) - (this.pictureBox1.Width / 2), this.pictureBox1.Location.Y);                
            this.MemoryMsg1.Location = new Point((newX / 2) - (this.MemoryMsg1.Width / 2), this.MemoryMsg1.Location.Y);                
            this.MemoryMsg2.Location = new Point((newX / 2) - (this.MemoryMsg2.Width / 2), this.MemoryMsg2.Location.Y);                
            this.button1.Location = new Point((newX / 2) - (this.button1.Width / 2), this.button1.Location.Y);   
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
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ValsaVioForm));
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.MemoryMsg1 = new System.Windows.Forms.TextBox();
            this.button1 = new System.Windows.Forms.Button();
            this.MemoryMsg2 = new System.Windows.Forms.TextBox();

            this.pictureBox1.Image = Program.GetBitmap("splash");
            this.pictureBox1.Location = new System.Drawing.Point(70, 3);
            this.pictureBox1.Size = new System.Drawing.Size(100, 101);
            // 
            // MemoryMsg1
            // 
            this.MemoryMsg1.BackColor = System.Drawing.Color.Black;
            this.MemoryMsg1.ForeColor = System.Drawing.Color.White;
            this.MemoryMsg1.Location = new System.Drawing.Point(20, 108);
            this.MemoryMsg1.Multiline = true;
            this.MemoryMsg1.Size = new System.Drawing.Size(200, 40);
            // 
            // MemoryMsg2
            // 
            this.MemoryMsg2.BackColor = System.Drawing.Color.Black;
            this.MemoryMsg2.ForeColor = System.Drawing.Color.White;
            this.MemoryMsg2.Location = new System.Drawing.Point(20, 142);
            this.MemoryMsg2.Multiline = true;
            this.MemoryMsg2.Size = new System.Drawing.Size(200, 60);
            // 
            // button1
            // 
            this.button1.BackColor = System.Drawing.Color.Black;
            this.button1.ForeColor = System.Drawing.Color.White;
			this.button1.Location = new System.Drawing.Point(95, 192);
			this.button1.Size = new System.Drawing.Size(50, 20);
			this.button1.Text = "Exit";
			this.button1.Click += new System.EventHandler(button1_Click);
            // 
            // MemoryCheckForm
            // 
            this.BackColor = System.Drawing.Color.Black;
            this.Controls.Add(this.button1);
            this.Controls.Add(this.MemoryMsg2);
            this.Controls.Add(this.MemoryMsg1);
            this.Controls.Add(this.pictureBox1);
            this.MinimizeBox = false;
            this.Text = "Welreto Memory Check";
        }
		#endregion

        private void button1_Click(object sender, System.EventArgs e)
        {
            // Closing the dialog returns to Program.Main, which then ends without starting the
            // application.
            Close();
		}

        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.TextBox MemoryMsg1;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.TextBox MemoryMsg2;
	}
}
