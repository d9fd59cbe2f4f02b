using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;
namespace WindowsApplication1
{
	// Drives the real Form1 as a user does. Every datagram goes to 127.0.0.1 only.
	public class Form1Tests : IDisposable
	{
		private const string WarmUp = "0 / 268435455 [134217727.5]";
		private Form1 form;
		private readonly UdpClient receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
		private readonly UdpClient sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
		private int listenPort = FreePort();
		private int ticks;

		private int ReceiverPort => ((IPEndPoint)this.receiver.Client.LocalEndPoint).Port;

		public Form1Tests()
		{
			this.receiver.Client.ReceiveTimeout = 3000;
		}

		public void Dispose()
		{
			if (this.form != null)
			{
				if (this.form.Button3.Text == "Stop")
				{
					this.form.Button3.PerformClick();
					this.PumpUntil(() => !Listening(this.listenPort));
				}
				this.form.Hide();
				this.form.Dispose();
			}
			this.receiver.Close();
			this.sender.Close();
		}

		private static int FreePort()
		{
			using (UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
			{
				return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
			}
		}

		// Mono lists no UDP sockets, so they are read from the kernel's table, each as its local
		// and remote address in hex.
		private static string[] Sockets()
		{
			return File.ReadAllLines("/proc/net/udp").Skip(1).Select(line => string.Join(" ", line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), 1, 2)).ToArray();
		}

		private static bool Listening(int port)
		{
			return Sockets().Any(s => s.StartsWith("00000000:" + port.ToString("X4") + " "));
		}

		private void PumpUntil(Func<bool> done)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!done() && watch.ElapsedMilliseconds < 8000)
			{
				Application.DoEvents();
				Thread.Sleep(5);
			}
			Assert.True(done());
		}

		// The form is made on the test's own thread, which pumps its timers as the program's does.
		private void Start(string port)
		{
			this.form = new Form1();
			this.form.Timer1.Tick += (s, e) => this.ticks++;
			this.form.Show();
			// The window is idle for a moment before the user's click, as it is in the program.
			Stopwatch shown = Stopwatch.StartNew();
			this.PumpUntil(() => shown.ElapsedMilliseconds > 200);
			this.form.txtSource.Text = port;
			this.form.txtIp.Text = "127.0.0.1";
			this.form.txtPort.Text = this.ReceiverPort.ToString();
			this.form.Button3.PerformClick();
		}

		private void Start()
		{
			this.Start(this.listenPort.ToString());
			this.PumpUntil(() => Listening(this.listenPort));
		}

		// Starting a third of the way into a second keeps the whole seconds of each tick exact.
		private void StartWithinASecond()
		{
			while (DateTime.Now.Millisecond < 200 || DateTime.Now.Millisecond > 400)
			{
				Thread.Sleep(5);
			}
			this.Start();
		}

		private void Send(int id, int size = 3)
		{
			byte[] datagram = new byte[size];
			datagram[0] = (byte)id;
			this.sender.Send(datagram, size, new IPEndPoint(IPAddress.Loopback, this.listenPort));
		}

		private int Receive()
		{
			IPEndPoint from = null;
			return this.receiver.Receive(ref from)[0];
		}

		// Sends count datagrams of size bytes, waits until the relay forwarded them and counted the
		// last one, and gives the ids that arrived.
		private int[] Burst(int count, int forwarded, int size = 3)
		{
			for (int i = 0; i < count; i++)
			{
				this.Send(i, size);
			}
			int[] ids = Enumerable.Range(0, forwarded).Select(i => this.Receive()).ToArray();
			Thread.Sleep(50);
			return ids;
		}

		private void NextTick()
		{
			int next = this.ticks + 1;
			this.PumpUntil(() => this.ticks == next);
		}

		[Fact]
		public void RelayForwardsEveryDatagramUnchangedAndInOrderUntilStop()
		{
			this.Start();
			Assert.Equal("Stop", this.form.Button3.Text);
			Assert.False(this.form.txtSource.Enabled || this.form.txtIp.Enabled || this.form.txtPort.Enabled);
			byte[][] sent = Enumerable.Range(1, 5).Select(i => new byte[] { (byte)i, 200, (byte)(i * 7) }).ToArray();
			foreach (byte[] datagram in sent)
			{
				this.sender.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, this.listenPort));
			}
			IPEndPoint from = null;
			foreach (byte[] datagram in sent)
			{
				Assert.Equal(datagram, this.receiver.Receive(ref from));
			}
			this.form.Button3.PerformClick();
			Assert.Equal("Start", this.form.Button3.Text);
			Assert.True(this.form.txtSource.Enabled && this.form.txtIp.Enabled && this.form.txtPort.Enabled);
			// Stop frees the port at once, so Start on it again relays.
			this.PumpUntil(() => !Listening(this.listenPort));
			this.form.Button3.PerformClick();
			this.PumpUntil(() => Listening(this.listenPort));
			Assert.Equal(new[] { 0 }, this.Burst(1, 1));
		}

		[Fact]
		public void FiguresFollowFromTheTrafficOfEachSecond()
		{
			this.StartWithinASecond();
			// 64 datagrams of 512 bytes are 262,144 bits: 256 kbps, sent in each of the first three
			// seconds only.
			string[] peaks = { WarmUp, WarmUp, "256 / 256 [256]", "256 / 128 [192]", "256 / 0 [128]" };
			for (int second = 1; second <= 5; second++)
			{
				int sent = Math.Min(second, 3) * 64;
				if (second <= 3)
				{
					this.Burst(64, 64, 512);
				}
				this.NextTick();
				Assert.Equal(second + " secounds", this.form.Label3.Text);
				Assert.Equal((second <= 3 ? 256 : 0) + " kbps", this.form.Label1.Text);
				Assert.Equal(sent * 4096 / 1024 / second + " kbps (average)", this.form.Label2.Text);
				Assert.Equal(sent / second + " packets per secounds", this.form.Label5.Text);
				Assert.Equal(peaks[second - 1], this.form.Label4.Text);
			}
			// 4200 datagrams of 65,000 bytes over three seconds, as a few minutes at 10 Mbps give,
			// bring the total past 2^31 bits.
			for (int i = 0; i < 4200; i++)
			{
				this.Send(i, 65000);
				this.Receive();
				if (i % 1400 == 1399)
				{
					Thread.Sleep(50);
					this.NextTick();
				}
			}
			long bits = 3 * 64 * 4096 + 4200L * 520000;
			Assert.Equal(bits / int.Parse(this.form.Label3.Text.Split(' ')[0]) / 1024 + " kbps (average)", this.form.Label2.Text);
		}

		[Fact]
		public void ResetRestartsTheSecondsAndTheCounters()
		{
			this.StartWithinASecond();
			this.Burst(64, 64, 512);
			this.NextTick();
			this.NextTick();
			Assert.Equal("2 secounds", this.form.Label3.Text);
			Assert.Equal("32 packets per secounds", this.form.Label5.Text);
			// Half a second later, so the next tick is one whole second after the reset.
			Thread.Sleep(500);
			this.form.Button1.PerformClick();
			this.NextTick();
			Assert.Equal("1 secounds", this.form.Label3.Text);
			Assert.Equal("0 kbps (average)", this.form.Label2.Text);
			Assert.Equal("0 packets per secounds", this.form.Label5.Text);
		}

		[Fact]
		public void DropSwallowsTheFirstDatagramsOfEachBurstButCountsThem()
		{
			int bursts = 0;
			this.Start();
			this.form.Timer2.Tick += (s, e) => bursts++;
			this.form.TextBox1.Text = "2";
			this.form.TextBox2.Text = "3";
			this.form.TextBox3.Text = "100";
			this.form.Button2.PerformClick();
			Assert.False(this.form.Button2.Enabled);
			for (int burst = 1; burst <= 3; burst++)
			{
				this.PumpUntil(() => bursts == burst);
				Assert.Equal(burst == 3, this.form.Button2.Enabled);
				Assert.Equal(new[] { 2, 3, 4 }, this.Burst(5, 3));
			}
			Assert.Equal(new[] { 0, 1, 2, 3, 4 }, this.Burst(5, 5));
			this.NextTick();
			Assert.Equal(3, bursts);
			int elapsed = int.Parse(this.form.Label3.Text.Split(' ')[0]);
			Assert.Equal(20 / elapsed + " packets per secounds", this.form.Label5.Text);
		}

		[Fact]
		public void NonNumericPortListensWhereTheSystemPicksAndEmptyDropFieldsDropNothing()
		{
			string[] before = Sockets();
			this.Start("x");
			string receiverEnd = "0100007F:" + this.ReceiverPort.ToString("X4");
			this.PumpUntil(() => Sockets().Any(s => s.EndsWith(receiverEnd)));
			string listener = Sockets().Except(before).Single(s => s.StartsWith("00000000:"));
			this.listenPort = Convert.ToInt32(listener.Substring(9, 4), 16);
			this.form.TextBox1.Text = "";
			this.form.TextBox3.Text = "";
			this.form.Button2.PerformClick();
			this.PumpUntil(() => this.form.Button2.Enabled);
			Assert.Equal(new[] { 0, 1, 2 }, this.Burst(3, 3));
		}

		// The built program in its own process, on a display with a window manager, as the README
		// starts it.
		[Fact]
		public void ProgramStaysUpAndClosingItsWindowWhileListeningEndsTheProcess()
		{
			int redirect = FreePort();
			string exe = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(new Uri(typeof(Form1Tests).Assembly.CodeBase).LocalPath), "../../../../src/bin/Debug/net48/WindowsApplication1.exe"));
			using (Process manager = Process.Start("openbox"))
			{
				// The window manager is up before the program starts: started together, openbox at
				// times fails to open the display.
				this.PumpUntil(() => Run("wmctrl", "-m") != "");
				using (Process program = Process.Start("mono", exe))
				{
					try
					{
						this.PumpUntil(() => Run("xdotool", "search --name \"UDP Test\" windowactivate --sync getactivewindow") != "");
						// Tab follows TabIndex from Drop, once the window has settled: five to Port, one
						// more to Redirect to.
						Thread.Sleep(500);
						Run("xdotool", "key --delay 100 Tab Tab Tab Tab Tab Tab");
						Run("xdotool", "type --delay 50 127.0.0.1");
						Run("xdotool", "key --delay 100 Tab Tab");
						Run("xdotool", "type --delay 50 " + redirect);
						Run("xdotool", "key --delay 100 shift+Tab shift+Tab shift+Tab");
						Run("xdotool", "type --delay 50 " + this.listenPort);
						Run("xdotool", "key --delay 100 Tab Tab space");
						this.PumpUntil(() => Listening(this.listenPort));
						Thread.Sleep(1000);
						Assert.False(program.HasExited);
						// Nothing listens on the Redirect port, so a later Send is refused: the program
						// shows why, and once that is read it frees the port and can start again.
						Assert.Contains(Sockets(), s => s.EndsWith("0100007F:" + redirect.ToString("X4")));
						this.Send(1);
						Thread.Sleep(100);
						this.Send(2);
						this.PumpUntil(() => Run("xdotool", "search --name \"^WindowsApplication1$\"") != "");
						Assert.False(program.HasExited);
						Run("xdotool", "key Return");
						this.PumpUntil(() => !Listening(this.listenPort));
						this.PumpUntil(() => Run("xdotool", "search --name \"UDP Test\" windowactivate --sync getactivewindow") != "");
						Thread.Sleep(500);
						Run("xdotool", "key --delay 300 space space");
						this.PumpUntil(() => Listening(this.listenPort));
						Run("wmctrl", "-c \"UDP Test\"");
						Assert.True(program.WaitForExit(5000));
					}
					finally
					{
						manager.Kill();
						if (!program.HasExited)
						{
							program.Kill();
						}
					}
				}
			}
		}

		private static string Run(string file, string arguments)
		{
			ProcessStartInfo start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
			using (Process process = Process.Start(start))
			{
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output;
			}
		}
	}
}
