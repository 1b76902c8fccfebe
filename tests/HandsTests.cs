/*
 * Tests hands.exe as a separate process by writing one JSON request per line to its standard input
 * and reading one JSON reply line from its output. A class fixture opens xclock and xmessage
 * windows, titled clock and note, once for all the tests. Each test instance starts its own hands
 * process with its own temporary file. Dispose closes that input, waits for the process to exit
 * and deletes the file. Record sends target, record and stop in that order, and the recording
 * tests then check the written file and the frames read back from it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// Opens the test windows on the X display and closes them again
public class Windows : IDisposable {
	readonly Process clock = Process.Start("xclock", "-title clock");
	readonly Process note = Process.Start("xmessage", "-geometry +300+0 -title note -buttons yes,no hello");
	public void Dispose() { clock.Kill(); note.Kill(); }
}

// Drives hands.exe through its pipe, as its host does
public class HandsTests : IClassFixture<Windows>, IDisposable {
	readonly Process hands;
	readonly JavaScriptSerializer json = new JavaScriptSerializer();
	readonly string path = Path.GetTempFileName();

	public HandsTests() {
		ProcessStartInfo start = new ProcessStartInfo("mono", "../../../../src/bin/Debug/net48/hands.exe");
		start.UseShellExecute = false;
		start.RedirectStandardInput = true;
		start.RedirectStandardOutput = true;
		hands = Process.Start(start);
		// The windows may not be up yet
		for (int i = 0; i < 50 && Ask("{'do':'target','app':'note'}").ContainsKey("error"); i++) Thread.Sleep(100);
	}

	public void Dispose() {
		hands.StandardInput.Close();
		hands.WaitForExit();
		File.Delete(path);
	}

	Dictionary<string, object> Ask(string request) {
		// Single quotes in a request become double quotes, which turns it into JSON, so a request
		// can never carry a literal apostrophe. Each request must get exactly one reply line, or
		// ReadLine blocks.
		hands.StandardInput.WriteLine(request.Replace('\'', '"'));
		return json.Deserialize<Dictionary<string, object>>(hands.StandardOutput.ReadLine());
	}

	Dictionary<string, object> Record(int limit, int wait) {
		Ask("{'do':'target','app':'clock'}");
		Ask("{'do':'record','app':'clock','path':" + json.Serialize(path) + ",'rate':5,'limit':" + limit + "}");
		Thread.Sleep(wait);
		return Ask("{'do':'stop','app':'clock'}");
	}

	[Fact]
	public void Target() {
		Dictionary<string, object> whole = Ask("{'do':'target','app':'clock'}");
		Dictionary<string, object> half = Ask("{'do':'target','app':'clock','scale':0.5}");
		Assert.True((int)whole["width"] > 0);
		// Half scale should give the whole size halved with integer division: a width of 301 gives
		// 150.
		Assert.Equal((int)whole["width"] / 2, half["width"]);
		Assert.Equal((int)whole["height"] / 2, half["height"]);
		Assert.Equal("no window called missing", Ask("{'do':'target','app':'missing'}")["error"]);
		Assert.True(Ask("{'do':'target','app':''}").ContainsKey("error"));
	}

	[Fact]
	public void Look() {
		System.Collections.ArrayList elements = (System.Collections.ArrayList)Ask("{'do':'look','app':'note'}")["elements"];
		Assert.NotEmpty(elements);
		foreach (Dictionary<string, object> each in elements) Assert.Equal("pane", each["role"]);
		Assert.True(Ask("{'do':'look','app':'never'}").ContainsKey("error"));
	}

	[Fact]
	public void RecordAndStop() {
		Dictionary<string, object> stop = Record(10, 2000);
		double seconds = Convert.ToDouble(stop["seconds"]);
		Assert.InRange(seconds, 1.9, 2.5);
		// At rate 5, frames should be seconds times 5, give or take one. A run of 2.04 s allows 9
		// to 11 frames.
		Assert.InRange((int)stop["frames"], (int)(seconds * 5) - 1, (int)(seconds * 5) + 1);
		byte[] file = File.ReadAllBytes(path);
		Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(file, 0, 4));
		// The file must end with an idx1 chunk: a 4-byte id and a 4-byte size, followed by 16
		// bytes per frame. That chunk therefore starts 8 + 16 × frames bytes from the end, which
		// is 168 bytes for 10 frames.
		int idx1 = file.Length - 8 - 16 * (int)stop["frames"];
		Assert.Equal("idx1", System.Text.Encoding.ASCII.GetString(file, idx1, 4));
		Assert.Equal(16 * (int)stop["frames"], BitConverter.ToInt32(file, idx1 + 4));
		Assert.True(Ask("{'do':'stop','app':'clock'}").ContainsKey("error"));
		// With a limit of 1, the recording is expected to stop itself at 1 s, even though stop is
		// only sent after 2 s.
		Assert.Equal(1, Convert.ToDouble(Record(1, 2000)["seconds"]));
	}

	[Fact]
	public void Frame() {
		Dictionary<string, object> stop = Record(10, 2000);
		// Asks for frame 1 of the recording just made. The decoded JPEG must match the size that
		// target reports, and it must report the same frame count as stop.
		Dictionary<string, object> frame = Ask("{'do':'frame','path':" + json.Serialize(path) + ",'at':1}");
		Dictionary<string, object> target = Ask("{'do':'target','app':'clock'}");
		using (System.Drawing.Image picture = System.Drawing.Image.FromStream(new MemoryStream(Convert.FromBase64String((string)frame["jpeg"])))) {
			Assert.Equal(target["width"], picture.Width);
			Assert.Equal(target["height"], picture.Height);
		}
		Assert.Equal(stop["frames"], frame["frames"]);
		Assert.True(Ask("{'do':'frame','path':" + json.Serialize(path) + ",'at':100}").ContainsKey("error"));
		File.WriteAllText(path, "no recording");
		Assert.True(Ask("{'do':'frame','path':" + json.Serialize(path) + ",'at':0}").ContainsKey("error"));
	}

	[Fact]
	public void Pipe() {
		Assert.True(Ask("no json").ContainsKey("error"));
		Assert.Equal("unknown command dance", Ask("{'do':'dance'}")["error"]);
		Assert.Equal("clock", Ask("{'do':'target','app':'clock'}")["id"]);
	}
}
