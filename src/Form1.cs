/*
 * Relays UDP datagrams that arrive on a local port to a chosen address and port, can hold back
 * bursts of them, and shows throughput figures once a second. Start runs BeginListen on its own
 * thread, which receives, forwards or drops each datagram and adds its bits and a packet count to
 * shared fields with Interlocked calls. On the window's thread, Timer1_Tick reads and subtracts
 * those counts to show current, average, peak and lowest rates. Button2_Click enables Timer2,
 * whose ticks set _drop_c, which the listener thread counts down instead of forwarding. Stop swaps
 * listener to null and closes it, which ends the blocked Receive.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Net;
using System.Net.Sockets;
namespace WindowsApplication1
{
	/// <summary>
	/// Holds the relay window and its statistics; the fields below the event handlers are shared
	/// between the listener thread and the window's thread.
	/// </summary>
	[DesignerGenerated]
	public class Form1 : Form
	{
		// Form overrides dispose to clean up the component list.
		[DebuggerNonUserCode()]
		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing && components != null)
				{
					components.Dispose();
				}
			}
			finally
			{
				// Runs in finally so the base form is disposed even when disposing the component
				// container throws.
				base.Dispose(disposing);
			}
		}

		// Required by the Windows Form Designer
		private System.ComponentModel.IContainer components;

		// NOTE: The following procedure is required by the Windows Form Designer
		// It can be modified using the Windows Form Designer.  
		// Do not modify it using the code editor.
		[DebuggerStepThrough()]
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.Label1 = new System.Windows.Forms.Label();
			this.Timer1 = new System.Windows.Forms.Timer(this.components);
			this.Label2 = new System.Windows.Forms.Label();
			this.Label3 = new System.Windows.Forms.Label();
			this.Label4 = new System.Windows.Forms.Label();
			this.Button2 = new System.Windows.Forms.Button();
			this.TextBox1 = new System.Windows.Forms.TextBox();
			this.Label5 = new System.Windows.Forms.Label();
			this.TextBox2 = new System.Windows.Forms.TextBox();
			this.Label6 = new System.Windows.Forms.Label();
			this.Label7 = new System.Windows.Forms.Label();
			this.TextBox3 = new System.Windows.Forms.TextBox();
			this.Label8 = new System.Windows.Forms.Label();
			this.Label9 = new System.Windows.Forms.Label();
			this.Timer2 = new System.Windows.Forms.Timer(this.components);
			this.Button1 = new System.Windows.Forms.Button();
			this.txtSource = new System.Windows.Forms.TextBox();
			this.txtIp = new System.Windows.Forms.TextBox();
			this.Button3 = new System.Windows.Forms.Button();
			this.Label10 = new System.Windows.Forms.Label();
			this.Label11 = new System.Windows.Forms.Label();
			this.txtPort = new System.Windows.Forms.TextBox();
			this.Label12 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			//
			//Label1
			//
			this.Label1.AutoSize = true;
			this.Label1.Location = new System.Drawing.Point(23, 72);
			this.Label1.Name = "Label1";
			this.Label1.Size = new System.Drawing.Size(10, 13);
			this.Label1.TabIndex = 0;
			this.Label1.Text = "-";
			//
			//Timer1
			//
			this.Timer1.Interval = 1000;
			//
			//Label2
			//
			this.Label2.AutoSize = true;
			this.Label2.Location = new System.Drawing.Point(23, 95);
			this.Label2.Name = "Label2";
			this.Label2.Size = new System.Drawing.Size(10, 13);
			this.Label2.TabIndex = 1;
			this.Label2.Text = "-";
			//
			//Label3
			//
			this.Label3.AutoSize = true;
			this.Label3.Location = new System.Drawing.Point(23, 161);
			this.Label3.Name = "Label3";
			this.Label3.Size = new System.Drawing.Size(10, 13);
			this.Label3.TabIndex = 3;
			this.Label3.Text = "-";
			//
			//Label4
			//
			this.Label4.AutoSize = true;
			this.Label4.Location = new System.Drawing.Point(23, 118);
			this.Label4.Name = "Label4";
			this.Label4.Size = new System.Drawing.Size(10, 13);
			this.Label4.TabIndex = 4;
			this.Label4.Text = "-";
			//
			//Button2
			//
			this.Button2.Location = new System.Drawing.Point(26, 209);
			this.Button2.Name = "Button2";
			this.Button2.Size = new System.Drawing.Size(250, 32);
			this.Button2.TabIndex = 5;
			this.Button2.Text = "Drop";
			this.Button2.UseVisualStyleBackColor = true;
			//
			//TextBox1
			//
			this.TextBox1.Location = new System.Drawing.Point(69, 183);
			this.TextBox1.Name = "TextBox1";
			this.TextBox1.Size = new System.Drawing.Size(37, 20);
			this.TextBox1.TabIndex = 6;
			this.TextBox1.Text = "1";
			//
			//Label5
			//
			this.Label5.AutoSize = true;
			this.Label5.Location = new System.Drawing.Point(23, 139);
			this.Label5.Name = "Label5";
			this.Label5.Size = new System.Drawing.Size(10, 13);
			this.Label5.TabIndex = 7;
			this.Label5.Text = "-";
			//
			//TextBox2
			//
			this.TextBox2.Location = new System.Drawing.Point(130, 183);
			this.TextBox2.Name = "TextBox2";
			this.TextBox2.Size = new System.Drawing.Size(43, 20);
			this.TextBox2.TabIndex = 8;
			this.TextBox2.Text = "1";
			//
			//Label6
			//
			this.Label6.AutoSize = true;
			this.Label6.Location = new System.Drawing.Point(23, 186);
			this.Label6.Name = "Label6";
			this.Label6.Size = new System.Drawing.Size(40, 13);
			this.Label6.TabIndex = 9;
			this.Label6.Text = "Pacets";
			//
			//Label7
			//
			this.Label7.AutoSize = true;
			this.Label7.Location = new System.Drawing.Point(112, 186);
			this.Label7.Name = "Label7";
			this.Label7.Size = new System.Drawing.Size(12, 13);
			this.Label7.TabIndex = 10;
			this.Label7.Text = "x";
			//
			//TextBox3
			//
			this.TextBox3.Location = new System.Drawing.Point(207, 183);
			this.TextBox3.Name = "TextBox3";
			this.TextBox3.Size = new System.Drawing.Size(43, 20);
			this.TextBox3.TabIndex = 11;
			this.TextBox3.Text = "1";
			//
			//Label8
			//
			this.Label8.AutoSize = true;
			this.Label8.Location = new System.Drawing.Point(179, 186);
			this.Label8.Name = "Label8";
			this.Label8.Size = new System.Drawing.Size(22, 13);
			this.Label8.TabIndex = 12;
			this.Label8.Text = "per";
			//
			//Label9
			//
			this.Label9.AutoSize = true;
			this.Label9.Location = new System.Drawing.Point(256, 186);
			this.Label9.Name = "Label9";
			this.Label9.Size = new System.Drawing.Size(20, 13);
			this.Label9.TabIndex = 13;
			this.Label9.Text = "ms";
			//
			//Timer2
			//
			this.Timer2.Interval = 1;
			//
			//Button1
			//
			this.Button1.Location = new System.Drawing.Point(182, 72);
			this.Button1.Name = "Button1";
			this.Button1.Size = new System.Drawing.Size(94, 24);
			this.Button1.TabIndex = 14;
			this.Button1.Text = "Reset";
			this.Button1.UseVisualStyleBackColor = true;
			//
			//txtSource
			//
			this.txtSource.Location = new System.Drawing.Point(84, 12);
			this.txtSource.Name = "txtSource";
			this.txtSource.Size = new System.Drawing.Size(61, 20);
			this.txtSource.TabIndex = 15;
			this.txtSource.Text = "8800";
			//
			//txtIp
			//
			this.txtIp.Location = new System.Drawing.Point(84, 38);
			this.txtIp.Name = "txtIp";
			this.txtIp.Size = new System.Drawing.Size(89, 20);
			this.txtIp.TabIndex = 16;
			this.txtIp.Text = "10.171.38.106";
			//
			//Button3
			//
			this.Button3.Location = new System.Drawing.Point(182, 9);
			this.Button3.Name = "Button3";
			this.Button3.Size = new System.Drawing.Size(94, 24);
			this.Button3.TabIndex = 17;
			this.Button3.Text = "Start";
			this.Button3.UseVisualStyleBackColor = true;
			//
			//Label10
			//
			this.Label10.AutoSize = true;
			this.Label10.Location = new System.Drawing.Point(23, 18);
			this.Label10.Name = "Label10";
			this.Label10.Size = new System.Drawing.Size(26, 13);
			this.Label10.TabIndex = 18;
			this.Label10.Text = "Port";
			//
			//Label11
			//
			this.Label11.AutoSize = true;
			this.Label11.Location = new System.Drawing.Point(23, 41);
			this.Label11.Name = "Label11";
			this.Label11.Size = new System.Drawing.Size(59, 13);
			this.Label11.TabIndex = 19;
			this.Label11.Text = "Redirect to";
			//
			//txtPort
			//
			this.txtPort.Location = new System.Drawing.Point(215, 38);
			this.txtPort.Name = "txtPort";
			this.txtPort.Size = new System.Drawing.Size(61, 20);
			this.txtPort.TabIndex = 20;
			this.txtPort.Text = "8800";
			//
			//Label12
			//
			this.Label12.AutoSize = true;
			this.Label12.Location = new System.Drawing.Point(179, 41);
			this.Label12.Name = "Label12";
			this.Label12.Size = new System.Drawing.Size(26, 13);
			this.Label12.TabIndex = 21;
			this.Label12.Text = "Port";
			//
			//Form1
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(6.0f, 13.0f);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(305, 254);
			this.Controls.Add(this.Label12);
			this.Controls.Add(this.txtPort);
			this.Controls.Add(this.Label11);
			this.Controls.Add(this.Label10);
			this.Controls.Add(this.Button3);
			this.Controls.Add(this.txtIp);
			this.Controls.Add(this.txtSource);
			this.Controls.Add(this.Button1);
			this.Controls.Add(this.Label9);
			this.Controls.Add(this.Label8);
			this.Controls.Add(this.TextBox3);
			this.Controls.Add(this.Label7);
			this.Controls.Add(this.Label6);
			this.Controls.Add(this.TextBox2);
			this.Controls.Add(this.Label5);
			this.Controls.Add(this.TextBox1);
			this.Controls.Add(this.Button2);
			this.Controls.Add(this.Label4);
			this.Controls.Add(this.Label3);
			this.Controls.Add(this.Label2);
			this.Controls.Add(this.Label1);
			this.Name = "Form1";
			this.Text = "UDP Test";
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		internal virtual System.Windows.Forms.Label Label1
		{
			get
			{
				return _Label1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_Label1 = value;
			}
		}
		private System.Windows.Forms.Label _Label1;

		internal virtual System.Windows.Forms.Timer Timer1
		{
			get
			{
				return _Timer1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				// Hooks Timer1_Tick onto whichever timer is assigned and unhooks it from the old
				// one, so the assignment in InitializeComponent is what wires the handler; Timer2,
				// Button1, Button2 and Button3 follow the same pattern.
				EventHandler value_Tick = Timer1_Tick;
				if (_Timer1 != null)
				{
					_Timer1.Tick -= value_Tick;
				}
				_Timer1 = value;
				if (_Timer1 != null)
				{
					_Timer1.Tick += value_Tick;
				}
			}
		}
		private System.Windows.Forms.Timer _Timer1;

		internal virtual System.Windows.Forms.Label Label2
		{
			get
			{
				return _Label2;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_Label2 = value;
			}
		}
		private System.Windows.Forms.Label _Label2;

		internal virtual System.Windows.Forms.Label Label3
		{
			get
			{
				return _Label3;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_Label3 = value;
			}
		}
		private System.Windows.Forms.Label _Label3;

		internal virtual System.Windows.Forms.Label Label4
		{
			get
			{
				return _Label4;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_Label4 = value;
			}
		}
		private System.Windows.Forms.Label _Label4;

		internal virtual System.Windows.Forms.Button Button2
		{
			get
			{
				return _Button2;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				EventHandler value_Click = Button2_Click;
				if (_Button2 != null)
				{
					_Button2.Click -= value_Click;
				}
				_Button2 = value;
				if (_Button2 != null)
				{
					_Button2.Click += value_Click;
				}
			}
		}
		private System.Windows.Forms.Button _Button2;

		internal virtual System.Windows.Forms.TextBox TextBox1
		{
			get
			{
				return _TextBox1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_TextBox1 = value;
			}
		}
		private System.Windows.Forms.TextBox _TextBox1;

		internal virtual System.Windows.Forms.Label Label5
		{
			get
			{
				return _Label5;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_Label5 = value;
			}
		}
		private System.Windows.Forms.Label _Label5;

		internal virtual System.Windows.Forms.TextBox TextBox2
		{
			get
			{
				return _TextBox2;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_TextBox2 = value;
			}
		}
		private System.Windows.Forms.TextBox _TextBox2;

		internal virtual System.Windows.Forms.Label Label6
		{
			get
			{
				return _Label6;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_Label6 = value;
			}
		}
		private System.Windows.Forms.Label _Label6;

		internal virtual System.Windows.Forms.Label Label7
		{
			get
			{
				return _Label7;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_Label7 = value;
			}
		}
		private System.Windows.Forms.Label _Label7;

		internal virtual System.Windows.Forms.TextBox TextBox3
		{
			get
			{
				return _TextBox3;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_TextBox3 = value;
			}
		}
		private System.Windows.Forms.TextBox _TextBox3;

		internal virtual System.Windows.Forms.Label Label8
		{
			get
			{
				return _Label8;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_Label8 = value;
			}
		}
		private System.Windows.Forms.Label _Label8;

		internal virtual System.Windows.Forms.Label Label9
		{
			get
			{
				return _Label9;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_Label9 = value;
			}
		}
		private System.Windows.Forms.Label _Label9;

		internal virtual System.Windows.Forms.Timer Timer2
		{
			get
			{
				return _Timer2;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				EventHandler value_Tick = Timer2_Tick;
				if (_Timer2 != null)
				{
					_Timer2.Tick -= value_Tick;
				}
				_Timer2 = value;
				if (_Timer2 != null)
				{
					_Timer2.Tick += value_Tick;
				}
			}
		}
		private System.Windows.Forms.Timer _Timer2;

		internal virtual System.Windows.Forms.Button Button1
		{
			get
			{
				return _Button1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				EventHandler value_Click = Button1_Click_1;
				if (_Button1 != null)
				{
					_Button1.Click -= value_Click;
				}
				_Button1 = value;
				if (_Button1 != null)
				{
					_Button1.Click += value_Click;
				}
			}
		}
		private System.Windows.Forms.Button _Button1;

		internal virtual System.Windows.Forms.TextBox txtSource
		{
			get
			{
				return _txtSource;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_txtSource = value;
			}
		}
		private System.Windows.Forms.TextBox _txtSource;

		internal virtual System.Windows.Forms.TextBox txtIp
		{
			get
			{
				return _txtIp;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_txtIp = value;
			}
		}
		private System.Windows.Forms.TextBox _txtIp;

		internal virtual System.Windows.Forms.Button Button3
		{
			get
			{
				return _Button3;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				EventHandler value_Click = Button3_Click;
				if (_Button3 != null)
				{
					_Button3.Click -= value_Click;
				}
				_Button3 = value;
				if (_Button3 != null)
				{
					_Button3.Click += value_Click;
				}
			}
		}
		private System.Windows.Forms.Button _Button3;

		internal virtual System.Windows.Forms.Label Label10
		{
			get
			{
				return _Label10;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_Label10 = value;
			}
		}
		private System.Windows.Forms.Label _Label10;

		internal virtual System.Windows.Forms.Label Label11
		{
			get
			{
				return _Label11;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_Label11 = value;
			}
		}
		private System.Windows.Forms.Label _Label11;

		internal virtual System.Windows.Forms.TextBox txtPort
		{
			get
			{
				return _txtPort;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_txtPort = value;
			}
		}
		private System.Windows.Forms.TextBox _txtPort;

		internal virtual System.Windows.Forms.Label Label12
		{
			get
			{
				return _Label12;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_Label12 = value;
			}
		}
		private System.Windows.Forms.Label _Label12;


		public Form1()
		{
			FormClosing += new FormClosingEventHandler(Form1_FormClosing);
			Load += new EventHandler(Form1_Load);
			// Same starting value that Button1_Click_1 and Timer1_Tick give min, so the first
			// measured rate becomes the minimum when it is lower.
			min = 268435455;
			this.InitializeComponent();
		}

		private void Form1_FormClosing(object sender, FormClosingEventArgs e)
		{
			//Close all the program (even if the thread is running)
			ProjectData.EndApp();
		}


		private void Form1_Load(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Bursts still to arm: set from TextBox2 by Button2_Click and counted down by Timer2_Tick.
		/// </summary>
		private int _drop_x;
		/// <summary>
		/// Datagrams still to hold back: set by Timer2_Tick and counted down by the listener
		/// thread.
		/// </summary>
		private int _drop_c;
		/// <summary>
		/// Datagrams received since the last reset, divided by elapsed seconds for the packet rate.
		/// </summary>
		private int packet;
		/// <summary>
		/// Bits received and not yet taken off by Timer1_Tick.
		/// </summary>
		private int data;
		private long data_total;
		private int p;
		/// <summary>
		/// Start of the measurement, set by Button1_Click_1 and used for the elapsed seconds.
		/// </summary>
		private DateTime time;
		private int max;
		private int min;
		/// <summary>
		/// data_1 is the last second's bits, data_2 the second before, and data_0 their rounded
		/// mean, which feeds max and min.
		/// </summary>
		private int data_0;
		private int data_1;
		private int data_2;
		/// <summary>
		/// Receive socket of the running listener thread, or null once Stop has taken it.
		/// </summary>
		private UdpClient listener;

		/// <summary>
		/// Thread body started by Button3_Click: it binds a receiving socket, connects a sending
		/// socket to the target, then loops until Stop.
		/// </summary>
		private void BeginListen()
		{
			UdpClient udp1 = null;
			UdpClient udp2 = null;
			try
			{
				// The text boxes are read on the window's thread, which owns them.
				string[] fields = (string[])this.Invoke(new Func<string[]>(() => new string[] { txtSource.Text, txtIp.Text, txtPort.Text }));
				// Conversion.Val reads the leading number of the text, so "8800abc" gives 8800.
				IPEndPoint source = new IPEndPoint(IPAddress.Any, Convert.ToInt32(Conversion.Val(fields[0])));
				udp1 = new UdpClient(source);
				this.listener = udp1;
				// Port 0 lets the system choose the local port the forwarded datagrams leave from.
				IPEndPoint destination = new IPEndPoint(IPAddress.Any, 0);
				udp2 = new UdpClient(destination);
				// Connect fixes the default remote end, so Send without an endpoint goes to the
				// target.
				udp2.Connect(fields[1], Convert.ToInt32(Conversion.Val(fields[2])));
				byte[] data = null;

				// Stop closes udp1, so a Receive that is still waiting ends with an exception and
				// frees the port.
				do
				{
					// Receive also overwrites source with the sender's endpoint.
					data = udp1.Receive(ref source);
					// A held-back datagram is still counted in the statistics below, only not sent
					// on.
					if (_drop_c > 0)
					{
						_drop_c--;
					}
					else
					{
						udp2.Send(data, data.Length);
					}
					// This counts bits, not bytes, and Timer1_Tick takes off what it read each 1000
					// ms, so at the tick it holds bits per second. For example, 1000 datagrams of 128
					// bytes in one second give 1,024,000 bits, shown as 1000 kbps.
					System.Threading.Interlocked.Add(ref this.data, data.Length * 8);
					System.Threading.Interlocked.Increment(ref this.packet);
				}
				while (!txtSource.Enabled);
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				// Stop takes udp1 out of listener before it closes it. The exception that follows
				// only tells that, so it is not shown.
				if (this.listener == udp1)
				{
					Interaction.MsgBox(ex.Message, MsgBoxStyle.OkOnly, null);
				}
				ProjectData.ClearProjectError();
			}

			//Close all
			try
			{
				// Either socket can be null when setup failed before it was made.
				udp1?.Close();
				udp2?.Close();
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Interaction.MsgBox(ex.Message, MsgBoxStyle.OkOnly, null);
				ProjectData.ClearProjectError();
			}
		}

		private void Timer1_Tick(object sender, EventArgs e)
		{
			try
			{
				//Calcul d e bandwidth
				Label1.Text = Convert.ToString(Conversion.Fix(this.data / 1024d)) + " kbps";
				// Shifts the two-second window. With 1,024,000 then 512,000 bits, data_0 is
				// 768,000, which gives 750 kbps.
				this.data_2 = this.data_1;
				this.data_1 = this.data;
				this.data_0 = Convert.ToInt32(Math.Round((this.data_1 + this.data_2) / 2d));

				//Calcul de max cousume
				this.data_total = this.data_total + this.data_1;
				// Whole seconds since time was set by the last reset.
				long elapsed = DateAndTime.DateDiff(DateInterval.Second, this.time, DateAndTime.TimeOfDay, FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1);
				Label3.Text = Convert.ToString(elapsed) + " secounds";
				// Total bits over elapsed seconds over 1024; 10,240,000 bits in 10 seconds show as
				// 1000 kbps.
				Label2.Text = Convert.ToString(Conversion.Fix((double)this.data_total / elapsed / 1024d)) + " kbps (average)";

				// For the first two seconds the peak and lowest values are held at their starting
				// values, so a partial first second does not set them.
				if (elapsed > 2)
				{
					int kbps = Convert.ToInt32(Math.Round(this.data_0 / 1024d));
					if (kbps > this.max)
					{
						this.max = kbps;
					}
					if (kbps < this.min)
					{
						this.min = kbps;
					}
				}
				else
				{
					this.max = 0;
					this.min = 268435455;
				}

				//Calul consume
				Label5.Text = Convert.ToString(Conversion.Fix(this.packet / (double)elapsed)) + " packets per secounds";
				// Peak and lowest averaged kbps, with their midpoint in brackets.
				Label4.Text = Convert.ToString(this.max) + " / " + Convert.ToString(this.min) + " [" + Convert.ToString((this.max + this.min) / 2d) + "]";



				//Reset bandwidth, keeping what the listener counted since it was read
				System.Threading.Interlocked.Add(ref this.data, -this.data_1);
			}
			catch (Exception ex)
			{
				// Any failure while computing restarts the counters and the time origin.
				ProjectData.SetProjectError(ex);
				this.Button1_Click_1(null, null);
				ProjectData.ClearProjectError();
			}
		}

		/// <summary>
		/// Arms a series of drop bursts from the three text boxes and keeps Button2 disabled until
		/// Timer2_Tick ends the series.
		/// </summary>
		private void Button2_Click(object sender, EventArgs e)
		{
			// Timer2 takes its interval in milliseconds, at least 1. Conversion.Val gives 0 for text
			// that is not numeric.
			Timer2.Interval =  Math.Max(1, Convert.ToInt32(Math.Round(Conversion.Val(TextBox3.Text))));
			_drop_x = Convert.ToInt32(Math.Round(Conversion.Val(TextBox2.Text)));
			Button2.Enabled = false;
			Timer2.Enabled = true;
		}

		private void Timer2_Tick(object sender, EventArgs e)
		{
			// Each tick arms a new burst of TextBox1 drops, and _drop_x counts the bursts left.
			// With 3, 5 and 100, five bursts of 3 drops are armed, one every 100 ms. Timer2 runs
			// only after Button2_Click enables it.
			_drop_c = Convert.ToInt32(Math.Round(Conversion.Val(TextBox1.Text)));
			_drop_x--;
			// With 0 or a negative count in TextBox2 the timer stops after its first tick, which
			// still armed one burst.
			if (_drop_x <= 0)
			{
				Timer2.Enabled = false;
				Button2.Enabled = true;
			}
		}

		/// <summary>
		/// Resets the totals, the packet count and the time origin, but not data, which the
		/// listener and Timer1_Tick keep balancing; also called by Start and by Timer1_Tick on
		/// failure.
		/// </summary>
		private void Button1_Click_1(object sender, EventArgs e)
		{
			//Reset variables
			this.data_total = 0;
			this.p = 1;
			this.packet = 0;
			this.time = DateAndTime.TimeOfDay;

			this.max = 0;
			this.min = 268435455;
		}

		private void Button3_Click(object sender, EventArgs e)
		{
			// The button caption tells whether the relay is running.
			if (Operators.CompareString(Button3.Text, "Start", false) == 0)
			{
				// The text boxes are disabled before the thread starts because the receive loop
				// keeps going only while txtSource is disabled.
				txtIp.Enabled = false;
				txtPort.Enabled = false;
				txtSource.Enabled = false;
				Timer1.Enabled = true;
				Button3.Text = "Stop";
				System.Threading.Thread th = new System.Threading.Thread(new System.Threading.ThreadStart(BeginListen));
				th.Start();
				// Reset after the thread starts so the elapsed time counts from Start.
				Button1_Click_1(null, null);
			}
			else
			{
				// Re-enabling txtSource ends the receive loop's condition, and closing listener
				// below ends a Receive that is still waiting.
				Timer1.Enabled = false;
				txtIp.Enabled = true;
				txtPort.Enabled = true;
				txtSource.Enabled = true;
				Button3.Text = "Start";
				// This ends the listener thread's Receive and frees the port for the next Start.
				System.Threading.Interlocked.Exchange(ref this.listener, null)?.Close();
			}
		}
	}	
}
