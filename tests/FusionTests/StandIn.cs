using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ClientInterfaces;
using CyreZo;
using Xunit;

[assembly: CollectionBehavior(MaxParallelThreads = 8)]

namespace FusionTests
{
	/// <summary>
	/// The stand-in modem on a pseudo-terminal of its own, with its own copy of the settings.
	/// </summary>
	public sealed class StandIn : IDisposable
	{
		static readonly string here = Path.GetDirectoryName(typeof(StandIn).Assembly.Location);
		public readonly string Port, Settings;
		readonly Process socat;

		[DllImport("libc")]
		static extern int rename(string from, string to);

		public StandIn(params string[] changes)
		{
			string folder = Path.Combine(Path.GetTempPath(), "fusion-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			Port = Path.Combine(folder, "tty");
			Settings = Path.Combine(folder, "modem.conf");
			File.Copy(Path.Combine(here, "modem.conf"), Settings);
			Change(changes);
			string modem = "mono " + Path.Combine(here, "ModemStandIn.exe") + " " + Settings;
			// Now and then Mono's Process.Start leaves its forked child waiting, never running
			// socat: such a start is killed and made again.
			for (int attempt = 0; attempt < 3 && !File.Exists(Port); attempt++)
			{
				socat = Process.Start(new ProcessStartInfo("socat", "pty,link=" + Port + ",raw,echo=0,min=0,time=1 \"EXEC:" + modem + "\"") { UseShellExecute = false });
				for (int i = 0; i < 100 && !File.Exists(Port); i++)
					Thread.Sleep(50);
				if (!File.Exists(Port))
					socat.Kill();
			}
			// Waits until the modem answers, as a started card would.
			using (FileStream line = new FileStream(Port, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1))
			{
				line.Write(new byte[] { (byte)'A', (byte)'T', 13 }, 0, 3);
				byte[] buffer = new byte[256];
				string answer = "";
				for (DateTime end = DateTime.Now.AddSeconds(30); !answer.Contains("OK") && DateTime.Now < end;)
					answer += Encoding.ASCII.GetString(buffer, 0, line.Read(buffer, 0, buffer.Length));
			}
		}

		/// <summary>Sets key=value lines in the settings, replacing the file at once.</summary>
		public void Change(params string[] changes)
		{
			List<string> lines = File.ReadAllLines(Settings).ToList();
			foreach (string change in changes)
			{
				string key = change.Substring(0, change.IndexOf('=') + 1);
				lines.RemoveAll(line => line.StartsWith(key));
				lines.Add(change);
			}
			File.WriteAllLines(Settings + ".new", lines);
			rename(Settings + ".new", Settings);
		}

		public void Dispose()
		{
			if (!socat.HasExited)
				socat.Kill();
		}
	}

	/// <summary>
	/// The plug-in on a stand-in modem, as a host drives it, with the events that it raised.
	/// </summary>
	public sealed class Card : IDisposable
	{
		public readonly StandIn Modem;
		public readonly PCCardModem Device = new PCCardModem();
		public readonly FusionPlugin Plugin;
		readonly List<string> events = new List<string>();

		public Card(params string[] changes)
		{
			Modem = new StandIn(changes);
			Device.Port = Modem.Port;
			Device.Name = "Fusion";
			Plugin = new FusionPlugin(Device);
			Plugin.DeviceInitialized += (type, code, message) => add("DeviceInitialized", type, code + " " + message);
			Plugin.NetworkSwitched += (type, code, message) => add("NetworkSwitched", type, code + " " + message);
			Plugin.ConnectionStateChanged += (type, code, message) => add("ConnectionStateChanged", type, code + " " + message);
			Plugin.SIMSecurityEventOccurred += (type, code, message) => add("SIMSecurityEventOccurred", type, code + " " + message);
			Plugin.NetworkStateChanged += (type, code, message, state) => add("NetworkStateChanged", type, code + " " + message + " " + state);
			Plugin.SignalStrengthChanged += (type, signal) => add("SignalStrengthChanged", type, signal.ToString());
			Plugin.TrafficOccurred += (type, sent, received) => add("TrafficOccurred", type, sent + " " + received);
			Plugin.SMSArrived += (type, messages) => add("SMSArrived", type, string.Join(" | ", messages.Select(m => m.PhoneNo + ": " + m.Message)));
		}

		void add(string name, NetworkType type, string values)
		{
			lock (events)
			{
				events.Add(name + " " + type + " " + values);
				Monitor.PulseAll(events);
			}
		}

		/// <summary>The events raised so far.</summary>
		public string[] Events
		{
			get { lock (events) return events.ToArray(); }
		}

		/// <summary>Opens the device and waits until the network is reported available.</summary>
		public void OpenOnNetwork()
		{
			Assert.True(Plugin.OpenDevice());
			WaitFor("NetworkStateChanged .* 10602 ");
		}

		/// <summary>Waits for an event, from the given one on, that matches the pattern, and gives it.</summary>
		public string WaitFor(string pattern, int from = 0, int seconds = 60)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			lock (events)
			{
				while (true)
				{
					string found = events.Skip(from).FirstOrDefault(e => Regex.IsMatch(e, pattern));
					if (found != null)
						return found;
					Assert.True(DateTime.Now < end, "no event " + pattern + " in: " + string.Join("; ", events));
					Monitor.Wait(events, 500);
				}
			}
		}

		public void Dispose()
		{
			Plugin.CloseDevice();
			Modem.Dispose();
		}
	}
}
