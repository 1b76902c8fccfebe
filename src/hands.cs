/*
 * Runs as a helper that a host drives over standard input and output, one JSON request per line
 * and one JSON answer per line back. Std wraps the raw standard handles as a Stream using
 * overlapped Win32 reads and writes, Main reads requests through it, and Answer dispatches each by
 * its "do" key. A "target" request finds a top-level window by name, and "look" and "record" need
 * that target first. "record" starts a Recorder that captures the window into an MJPEG AVI on a
 * background thread, "stop" finalizes that file, and "frame" reads one JPEG back out of a finished
 * file by time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Automation;

// ----- Pipe to the host -----

// Reads and writes the raw standard handles with overlapped calls
sealed class Std : Stream {
	private readonly IntPtr handle;
	private readonly bool input;

	[DllImport("kernel32.dll", EntryPoint = "GetStdHandle", SetLastError = true)]
	private static extern IntPtr GetStdHandle(int which);
	[DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
	private static extern bool ReadFile(IntPtr handle, IntPtr buffer, int count, out int done, ref NativeOverlapped pending);
	[DllImport("kernel32.dll", EntryPoint = "WriteFile", SetLastError = true)]
	private static extern bool WriteFile(IntPtr handle, IntPtr buffer, int count, out int done, ref NativeOverlapped pending);
	[DllImport("kernel32.dll", EntryPoint = "GetOverlappedResult", SetLastError = true)]
	private static extern bool GetOverlappedResult(IntPtr handle, ref NativeOverlapped pending, out int done, bool wait);

	public Std(bool input) {
		this.input = input;
		// -10 and -11 are the Win32 selectors for standard input and standard output.
		handle = GetStdHandle(input ? -10 : -11);
	}
	delegate bool Transfer(IntPtr handle, IntPtr buffer, int count, out int done, ref NativeOverlapped pending);
	/// <summary>
	/// Performs one read or write and returns the bytes moved, or 0 on failure; the buffer stays
	/// pinned and a fresh event sits in the overlapped structure so GetOverlappedResult can wait on
	/// the pending call, and both are released before returning.
	/// </summary>
	int Once(Transfer transfer, byte[] buffer, int offset, int count) {
		GCHandle hold = GCHandle.Alloc(buffer, GCHandleType.Pinned);
		try {
			using (ManualResetEvent wake = new ManualResetEvent(false)) {
				NativeOverlapped pending = new NativeOverlapped();
				pending.EventHandle = wake.SafeWaitHandle.DangerousGetHandle();
				int done;
				if (transfer(handle, IntPtr.Add(hold.AddrOfPinnedObject(), offset), count, out done, ref pending)) return done;
				// 997 is ERROR_IO_PENDING, meaning the transfer is still in flight, so it is
				// waited for; any other error counts as nothing moved.
				if (Marshal.GetLastWin32Error() != 997) return 0;
				return GetOverlappedResult(handle, ref pending, out done, true) ? done : 0;
			}
		} finally { hold.Free(); }
	}
	/// <summary>
	/// StreamReader takes a 0 as end of stream, so a failed read ends Main's request loop.
	/// </summary>
	public override int Read(byte[] buffer, int offset, int count) { return Once(ReadFile, buffer, offset, count); }
	/// <summary>
	/// Loops because one call may move fewer bytes than asked; a call that moves none is treated as
	/// a closed pipe.
	/// </summary>
	public override void Write(byte[] buffer, int offset, int count) {
		while (count > 0) {
			int done = Once(WriteFile, buffer, offset, count);
			if (done <= 0) throw new IOException("the other end has gone");
			offset += done;
			count -= done;
		}
	}
	public override bool CanRead { get { return input; } }
	public override bool CanWrite { get { return !input; } }
	public override bool CanSeek { get { return false; } }
	public override void Flush() {}
	public override long Length { get { throw new NotSupportedException(); } }
	public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
	public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
	public override void SetLength(long value) { throw new NotSupportedException(); }
}

// ----- Wiring -----

class Target {
	public string Id;
	public IntPtr Window;              // window handle
	public AutomationElement Element;  // its node in the accessibility tree
	public Native.RECT Rect;           // on-screen rectangle
	public double Scale;
	/// <summary>
	/// Scaled size of the rectangle measured at targeting, e.g. a 1000-pixel-wide window with Scale
	/// 0.5 gives Width 500.
	/// </summary>
	public int Width { get { return (int)Math.Round((Rect.Right - Rect.Left) * Scale); } }
	public int Height { get { return (int)Math.Round((Rect.Bottom - Rect.Top) * Scale); } }
}

class Known {
	public AutomationElement Element;
	public string App;
	public string Role;
	public string Name;
}

/// <summary>
/// Captures one window into an MJPEG AVI: the constructor writes the header and starts Take, Take
/// appends one JPEG chunk per period, and Finish, reached from Take or Stop, appends the index and
/// patches the sizes; file doubles as the lock keeping picture writes and finalizing apart.
/// </summary>
class Recorder {
	public readonly string App;
	public readonly string FilePath;
	public readonly int Width;
	public readonly int Height;
	private readonly IntPtr window;
	private readonly int rate;
	private readonly int limit;
	private readonly FileStream file;
	private readonly Thread taking;
	public int Frames;
	/// <summary>
	/// One entry per written picture: its chunk's offset from the movi tag and its JPEG length,
	/// used for idx1.
	/// </summary>
	private readonly List<KeyValuePair<long, int>> places = new List<KeyValuePair<long, int>>();
	private volatile bool ending;
	private readonly DateTime started = DateTime.Now;
	/// <summary>
	/// Position of the movi tag; index offsets are relative to it and the movi list size sits four
	/// bytes before it.
	/// </summary>
	private long movi;
	/// <summary>
	/// Lets Finish run once, whichever of Take or Stop reaches it first.
	/// </summary>
	private bool finished;
	private Exception failed;

	public Recorder(string app, IntPtr window, string path, int width, int height, int rate, int limit) {
		App = app;
		this.window = window;
		FilePath = path;
		Width = width;
		Height = height;
		this.rate = rate;
		this.limit = limit;
		// A buffer of 1 writes at once, so a picture that fails partway is not kept to be written later
		file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 1);
		Head();
		taking = new Thread(Take) { IsBackground = true };
		taking.Start();
	}

	void Four(string code) { file.Write(Encoding.ASCII.GetBytes(code), 0, 4); }
	void Int(int value) { file.Write(BitConverter.GetBytes(value), 0, 4); }
	void Short(short value) { file.Write(BitConverter.GetBytes(value), 0, 2); }

	// Pictures are written as they come, so nothing about their total size has to be known upfront
	void Head() {
		// Sizes and counts written as 0 are placeholders Finish overwrites at offsets 4, 48, 140
		// and movi minus 4; 192 and 116 match the fixed layout, with hdrl spanning offsets 20 to
		// 212 and strl 96 to 212.
		Four("RIFF"); Int(0); Four("AVI ");
		Four("LIST"); Int(192); Four("hdrl");
		Four("avih"); Int(56);
		// Microseconds per frame come first, e.g. rate 10 gives 100000; flag 0x10 says an idx1
		// index follows.
		Int(1000000 / rate); Int(0); Int(0); Int(0x10); Int(0); Int(0); Int(1); Int(0);
		Int(Width); Int(Height); Int(0); Int(0); Int(0); Int(0);
		Four("LIST"); Int(116); Four("strl");
		Four("strh"); Int(56);
		Four("vids"); Four("MJPG"); Int(0); Short(0); Short(0); Int(0);
		// Scale 1 with rate gives frames per second; Index reads this rate back from offset 132.
		Int(1); Int(rate); Int(0); Int(0); Int(0); Int(-1); Int(0); Short(0); Short(0);
		Short((short)Width); Short((short)Height);
		Four("strf"); Int(40); Int(40); Int(Width); Int(Height); Short(1); Short(24);
		Four("MJPG"); Int(Width * Height * 3); Int(0); Int(0); Int(0); Int(0);
		// The movi tag lands at offset 220.
		Four("LIST"); Int(0); movi = file.Position; Four("movi");
	}

	// The picture comes from the window itself rather than the screen, so it is the app and nothing else
	void Take() {
		System.Drawing.Imaging.ImageCodecInfo jpeg = Array.Find(System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders(),
			delegate(System.Drawing.Imaging.ImageCodecInfo each) { return each.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid; });
		System.Drawing.Imaging.EncoderParameters quality = new System.Drawing.Imaging.EncoderParameters(1);
		quality.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 80L);
		// Milliseconds between pictures, e.g. 100 for rate 10.
		int period = 1000 / rate;
		while (!ending && (DateTime.Now - started).TotalSeconds < limit) {
			// Due times count from the start rather than the last picture, so encoding time does
			// not accumulate; while captures fail Frames stays put, due is already past, and the
			// loop retries without sleeping.
			DateTime due = started.AddMilliseconds((Frames + 1) * period);
			try {
				Native.RECT edge;
				if (Native.GetWindowRect(window, out edge) && edge.Right - edge.Left > 0 && edge.Bottom - edge.Top > 0) {
					using (System.Drawing.Bitmap shot = new System.Drawing.Bitmap(edge.Right - edge.Left, edge.Bottom - edge.Top, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
					using (System.Drawing.Bitmap small = new System.Drawing.Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
					using (MemoryStream encoded = new MemoryStream()) {
						bool done;
						using (System.Drawing.Graphics canvas = System.Drawing.Graphics.FromImage(shot)) {
							// The window draws itself into the bitmap's device context, flag 2
							// asking for its full rendered content; the context is released before
							// the bitmap is read.
							IntPtr context = canvas.GetHdc(); done = Native.PrintWindow(window, context, 2); canvas.ReleaseHdc(context);
						}
						if (done) {
							// Scales each capture to the Width and Height fixed at start, so
							// pictures match the header even if the window is resized.
							using (System.Drawing.Graphics cut = System.Drawing.Graphics.FromImage(small)) cut.DrawImage(shot, 0, 0, Width, Height);
							small.Save(encoded, jpeg, quality);
							lock (file) {
								// Checked under the lock so nothing is appended after Finish has
								// written the index and closed the file.
								if (ending) break;
								byte[] bytes = encoded.ToArray();
								long at = file.Position;
								try {
									Four("00dc"); Int(bytes.Length);
									file.Write(bytes, 0, bytes.Length);
									// RIFF chunks are padded to even length; Index skips the same
									// pad byte.
									if (bytes.Length % 2 == 1) file.WriteByte(0);
									file.Flush();
								} catch (Exception) {
									// A picture that is written only in part is cut off again, so the
									// index and the file hold whole pictures only.
									file.SetLength(at);
									throw;
								}
								places.Add(new KeyValuePair<long, int>(at - movi, bytes.Length));
								Frames++;
							}
						}
					}
				}
			} catch (Exception) {}
			// Any failure in a round, including a rethrown write failure, was dropped above;
			// sleeping only until due means a late picture is followed at once by the next.
			int pause = (int)(due - DateTime.Now).TotalMilliseconds;
			if (pause > 0) Thread.Sleep(pause);
		}
		// A failure here is kept for Stop to answer, rather than ending the whole program
		try { Finish(); } catch (Exception e) { failed = e; }
	}

	// The picture index goes at the end; the lengths up front get filled in then
	void Finish() {
		// Setting ending here also stops Take if Stop finalizes while the thread is still running.
		lock (file) {
			if (finished) return;
			finished = true;
			ending = true;
			long after = file.Position;
			// Each 16-byte entry holds the chunk code, flags 16 marking a key frame, the offset
			// from the movi tag and the length.
			Four("idx1"); Int(places.Count * 16);
			foreach (KeyValuePair<long, int> spot in places) {
				Four("00dc"); Int(16); Int((int)spot.Key); Int(spot.Value);
			}
			long end = file.Position;
			// RIFF size excludes its own 8-byte header, the frame count goes in the main header at
			// 48 and the stream length at 140, and the movi list size runs from the movi tag to
			// where idx1 starts.
			file.Position = 4; Int((int)(end - 8));
			file.Position = 48; Int(Frames);
			file.Position = 140; Int(Frames);
			file.Position = movi - 4; Int((int)(after - movi));
			file.Flush(); file.Dispose();
		}
	}

	// Stop and finalize, returning the seconds recorded
	public double Stop() {
		// Waits at most five seconds for the capture thread, then finalizes; if Take already did,
		// Finish returns at once and any failure it kept is rethrown here.
		ending = true;
		taking.Join(5000);
		Finish();
		if (failed != null) throw failed;
		// Capped because capture ends at limit even if Stop comes later, e.g. limit 30 and Stop
		// after 45 seconds reports 30.
		return Math.Min((DateTime.Now - started).TotalSeconds, limit);
	}

	// Offsets of the pictures' contents with the rate
	public static List<KeyValuePair<long, int>> Index(string path, out int rate) {
		List<KeyValuePair<long, int>> made = new List<KeyValuePair<long, int>>();
		rate = 1;
		using (FileStream file = File.OpenRead(path)) using (BinaryReader read = new BinaryReader(file)) {
			if (file.Length < 240 || new string(read.ReadChars(4)) != "RIFF") return made;
			// At least 1 so callers can multiply by it.
			file.Position = 132; rate = Math.Max(1, read.ReadInt32());
			file.Position = 216; int size = read.ReadInt32();
			long start = file.Position;
			if (new string(read.ReadChars(4)) != "movi") return made;
			long end = start + size;
			// Walks chunks up to the end recorded in the movi list size, skipping chunks with
			// other codes.
			while (file.Position + 8 <= end) {
				string code = new string(read.ReadChars(4)); int length = read.ReadInt32();
				if (code == "00dc") made.Add(new KeyValuePair<long, int>(file.Position, length));
				file.Position += length + length % 2;
			}
		}
		return made;
	}
}

class Failure : Exception {
	public Failure(string message) : base(message) {}
}

// ----- Windows -----

static class Native {
	[StructLayout(LayoutKind.Sequential)]
	public struct RECT { public int Left, Top, Right, Bottom; }

	[DllImport("user32.dll", EntryPoint = "GetWindowRect", SetLastError = true)]
	public static extern bool GetWindowRect(IntPtr window, out RECT rect);
	[DllImport("user32.dll", EntryPoint = "PrintWindow", SetLastError = true)]
	public static extern bool PrintWindow(IntPtr window, IntPtr context, int flags);
}

// ----- Start -----

static class Hands {
	/// <summary>
	/// Keyed by app name and touched only from Main's thread.
	/// </summary>
	static readonly Dictionary<string, Target> targets = new Dictionary<string, Target>();
	static readonly Dictionary<string, List<Known>> known = new Dictionary<string, List<Known>>();
	static readonly List<Recorder> recorders = new List<Recorder>();

	// One JSON request a line from the host, one JSON answer a line back, until the input ends
	static void Main() {
		JavaScriptSerializer json = new JavaScriptSerializer();
		StreamReader input = new StreamReader(new Std(true));
		StreamWriter output = new StreamWriter(new Std(false));
		output.AutoFlush = true;
		string line;
		// ReadLine gives null once Std reads 0, ending the loop.
		while ((line = input.ReadLine()) != null) {
			Dictionary<string, object> answer;
			try {
				answer = Answer(json.Deserialize<Dictionary<string, object>>(line));
			} catch (Exception e) {
				answer = new Dictionary<string, object>();
				answer["error"] = e.Message;
			}
			output.WriteLine(json.Serialize(answer));
		}
	}

	// The target kept under app
	static Target Find(string app) {
		Target target;
		if (!targets.TryGetValue(app, out target)) throw new Failure("no target called " + app);
		return target;
	}

	// Carries out one request
	static Dictionary<string, object> Answer(Dictionary<string, object> request) {
		string command = (string)request["do"];
		Dictionary<string, object> answer = new Dictionary<string, object>();
		if (command == "target") {
			string app = (string)request["app"];
			Target target = null;
			// Only desktop children, that is top-level windows, are searched, and the first exact
			// name match wins.
			foreach (AutomationElement each in AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition)) {
				if (each.Current.Name != app) continue;
				target = new Target { Id = app, Window = new IntPtr(each.Current.NativeWindowHandle), Element = each };
				target.Scale = request.ContainsKey("scale") ? Convert.ToDouble(request["scale"]) : 1;
				// Measured once, so Width and Height stay as of now until target is requested
				// again.
				Native.GetWindowRect(target.Window, out target.Rect);
				break;
			}
			if (target == null) throw new Failure("no window called " + app);
			targets[app] = target;
			answer["id"] = target.Id; answer["width"] = target.Width; answer["height"] = target.Height;
		} else if (command == "look") {
			string app = (string)request["app"];
			List<Known> found = new List<Known>();
			List<Dictionary<string, object>> elements = new List<Dictionary<string, object>>();
			// Lists every descendant, not just children, replacing any earlier listing for this
			// app.
			foreach (AutomationElement each in Find(app).Element.FindAll(TreeScope.Descendants, Condition.TrueCondition)) {
				AutomationElementInformation current = each.Current;
				Known one = new Known { Element = each, App = app, Role = current.LocalizedControlType, Name = current.Name };
				found.Add(one);
				Dictionary<string, object> shown = new Dictionary<string, object>();
				shown["role"] = one.Role; shown["name"] = one.Name;
				elements.Add(shown);
			}
			known[app] = found;
			answer["elements"] = elements;
		} else if (command == "record") {
			string app = (string)request["app"];
			Target target = Find(app);
			Recorder recorder = new Recorder(app, target.Window, (string)request["path"], target.Width, target.Height,
				Convert.ToInt32(request["rate"]), Convert.ToInt32(request["limit"]));
			recorders.Add(recorder);
			answer["path"] = recorder.FilePath; answer["width"] = recorder.Width; answer["height"] = recorder.Height;
		} else if (command == "stop") {
			string app = (string)request["app"];
			// With several recorders for one app, the earliest started is stopped.
			Recorder recorder = recorders.Find(delegate(Recorder each) { return each.App == app; });
			if (recorder == null) throw new Failure("nothing records " + app);
			// Removed before Stop so it is dropped even if Stop throws; Frames is read after Stop,
			// giving the final count.
			recorders.Remove(recorder);
			answer["path"] = recorder.FilePath; answer["seconds"] = recorder.Stop(); answer["frames"] = recorder.Frames;
		} else if (command == "frame") {
			string path = (string)request["path"];
			int rate;
			List<KeyValuePair<long, int>> frames = Recorder.Index(path, out rate);
			// Seconds times rate gives the frame number, truncated: 2.5 s at rate 10 is frame 25.
			double at = Convert.ToDouble(request["at"]) * rate;
			if (at < 0 || at >= frames.Count) throw new Failure("no frame at " + request["at"] + " s in " + path);
			KeyValuePair<long, int> spot = frames[(int)at];
			byte[] jpeg = new byte[spot.Value];
			using (FileStream file = File.OpenRead(path)) {
				file.Position = spot.Key;
				file.Read(jpeg, 0, jpeg.Length);
			}
			answer["jpeg"] = Convert.ToBase64String(jpeg); answer["frames"] = frames.Count; answer["rate"] = rate;
		} else throw new Failure("unknown command " + command);
		return answer;
	}
}
