// Example host: does the connection manager's part for one PC card. It loads the plug-in
// on the port given, prints each event that the plug-in raises, and calls the plug-in for
// each command read from standard input.
using System;
using System.Text;
using ClientInterfaces;
using CyreZo;
using PhonebookInterfaces;

namespace FusionHost
{
	/// <summary>
	/// Drives the plug-in from commands, one a line.
	/// </summary>
	public class Host
	{
		#region Variables
		private FusionPlugin plugin;
		private PCCardModem device;
		private Network[] lastScan;
		#endregion

		/// <summary>
		/// Runs the host on the port.
		/// </summary>
		/// <param name="args">The port.</param>
		public static void Main(string[] args)
		{
			// The only argument is the port path; any other count prints the usage line and exits
			// without opening anything.
			if (args.Length != 1)
			{
				Console.WriteLine("usage: FusionHost <port>");
				return;
			}
			new Host(args[0]).Run();
		}

		/// <summary>
		/// Creates the device on the port and its plug-in, and listens to its events.
		/// </summary>
		/// <param name="port">Port.</param>
		public Host(string port)
		{
			// The same device object is handed to the plug-in, and the refresh command later
			// prints its fields after asking the plug-in to read the identity again.
			device = new PCCardModem();
			device.Port = port;
			// The plug-in dials the dial-up phonebook entry named after the device.
			device.Name = "Fusion";
			plugin = new FusionPlugin(device);
			// Handlers are attached before any command runs, so events raised while opening or
			// connecting are printed. Each handler only formats its arguments through print.
			plugin.DeviceInitialized += new StateChangedDelegate(onDeviceInitialized);
			plugin.NetworkSwitched += new StateChangedDelegate(onNetworkSwitched);
			plugin.NetworkSelected += new StateChangedDelegate(onNetworkSelected);
			plugin.ConnectionStateChanged += new StateChangedDelegate(onConnectionStateChanged);
			plugin.SIMSecurityEventOccurred += new StateChangedDelegate(onSIMSecurityEventOccurred);
			plugin.NetworkStateChanged += new NetworkStateChangedDelegate(onNetworkStateChanged);
			plugin.SignalStrengthChanged += new SignalStrengthDelegate(onSignalStrengthChanged);
			plugin.TrafficOccurred += new TrafficOccurredDelegate(onTrafficOccurred);
			plugin.SMSArrived += new SMSArrivedDelegate(onSMSArrived);
		}

		/// <summary>
		/// Reads commands until the input ends, then closes the device.
		/// </summary>
		public void Run()
		{
			string line;
			// ReadLine gives null at the end of input, such as the end of a piped file; only then
			// does the loop stop and the device get closed.
			while ((line = Console.ReadLine()) != null)
			{
				// Runs of spaces are dropped, so "  pin   1234 " gives ["pin", "1234"]. A blank
				// line gives no words and is skipped.
				string[] words = line.Trim().Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
				if (words.Length == 0)
					continue;
				// An exception from any command is printed as an error line and the loop goes on.
				// This includes a missing argument (an index past the words), a number that does
				// not parse, and select before any scan.
				try
				{
					Console.WriteLine(execute(words));
				}
				catch (Exception ex)
				{
					Console.WriteLine("error: " + ex.Message);
				}
			}
			// The device is closed once, after input ends, and the plug-in's answer is printed.
			Console.WriteLine(plugin.CloseDevice());
		}

		#region Commands
		/// <summary>
		/// Calls the plug-in for a command and gives its answer.
		/// </summary>
		/// <param name="words">The command and its arguments.</param>
		private string execute(string[] words)
		{
			// Commands are matched case-sensitively on the first word; arguments are taken by
			// position from the words that follow.
			switch (words[0])
			{
				case "open":
					return plugin.OpenDevice().ToString();
				case "close":
					return plugin.CloseDevice().ToString();
				case "refresh":
					plugin.RefreshDeviceData();
					return device.Name + " | " + device.DescriptiveName + " | " + device.Manufacturer + " | " + device.Driver + " | " + device.Firmware + " | " + device.IMEINo;
				case "pause":
					return plugin.PauseProcess().ToString();
				case "resume":
					return plugin.ResumeProcess().ToString();
				case "sim":
					StringBuilder states = new StringBuilder();
					// Every SIMStateType value is queried in enum order, giving for example
					// "SIMPresent=True PINRequired=False ...". Trim drops the trailing space.
					foreach (SIMStateType state in Enum.GetValues(typeof(SIMStateType)))
						states.Append(state.ToString() + "=" + plugin.SIMStatus.getStatus(state).ToString() + " ");
					return states.ToString().Trim();
				case "pin":
					// "pin 1234" enters a PIN. "pin <puk> <newpin>" enters a PUK with a new PIN;
					// with no third word, null is passed.
					return plugin.EnterCredentials(words[1], (words.Length > 2) ? words[2] : null).ToString();
				case "pinlock":
					// Any word other than "on" turns the lock off; the third word is the PIN.
					return plugin.EnableCredentials(words[1] == "on", words[2]).ToString();
				case "changepin":
					return plugin.ChangeCredentials(words[1], words[2]).ToString();
				case "radio":
					// Any word other than "on" turns the radio off; the printed value is read back
					// from the plug-in.
					plugin.Enabled = (words[1] == "on");
					return plugin.Enabled.ToString();
				case "scan":
					return scan();
				case "select":
					// The number is the position that scan printed, so "select 2" takes the third
					// network of the latest scan.
					return plugin.SelectNetwork(lastScan[int.Parse(words[1])]).ToString();
				case "network":
					return describe(plugin.Selected) + " | " + plugin.ActiveType.ToString() + " | " + plugin.ActiveState.ToString() + " | " + plugin.ModeOfSelection.ToString();
				case "switch":
					// "umts" picks UMTS; any other word picks GPRS.
					return plugin.SwitchNetwork((words[1] == "umts") ? NetworkType.UMTS : NetworkType.GPRS).ToString();
				case "bands":
					StringBuilder bands = new StringBuilder();
					for (int i = 0; i < plugin.SupportedBands.Count; i++)
						bands.Append(plugin.SupportedBands[i].Value.ToString() + " " + plugin.SupportedBands[i].Name + ((plugin.SupportedBands[i].Selected == true) ? " (selected)" : "") + "\n");
					return bands.ToString() + "active: " + plugin.ActiveBand.Name;
				case "band":
					// Only the value comes from the command; the band is given an empty name and
					// is not marked selected.
					return plugin.SelectBand(new Band("", int.Parse(words[1]), false)).ToString();
				case "connect":
					return plugin.Connect(profile(words)).ToString();
				case "disconnect":
					return plugin.Disconnect().ToString();
				case "abort":
					return plugin.AbortConnection().ToString();
				case "info":
					return plugin.ConnectInfo.IPAddress;
				case "smsc":
					// With a number, it is set through a new SMSSettings; with or without one, the
					// number read back from the plug-in is printed.
					if (words.Length > 1)
					{
						SMSSettings settings = new SMSSettings();
						settings.ServiceCentreNo = words[1];
						plugin.Settings = settings;
					}
					return plugin.Settings.ServiceCentreNo;
				case "sms":
					SMSInfo message = new SMSInfo();
					message.PhoneNo = words[1];
					// The text is every word after the number, rejoined with single spaces, so
					// "sms +4412 hi  there" sends "hi there". With no text words, the message is
					// empty.
					message.Message = String.Join(" ", words, 2, words.Length - 2);
					return plugin.SendSMS(message).ToString();
				case "smspdu":
					// The PDU must be one word of hexadecimal.
					return plugin.SendSMS(words[1]).ToString();
				case "inbox":
					return messages(plugin.ReadAllSMS(SMSFlag.All));
				case "pbuse":
					return plugin.SetActiveMemory(words[1]).ToString();
				case "pbmem":
					PhonebookMemory memory = plugin.GetMemorySettings();
					return memory.UsedLocations.ToString() + " of " + memory.TotalLocations.ToString();
				case "pbsave":
					PhonebookEntry entry = new PhonebookEntry();
					// "pbsave 5 +4412 Ann Lee" saves number +4412 at index 5 with the name "Ann
					// Lee".
					entry.Index = int.Parse(words[1]);
					entry.Number = words[2];
					entry.Name = String.Join(" ", words, 3, words.Length - 3);
					return plugin.SaveEntry(entry).ToString();
				case "pb":
					PhonebookCollection entries = plugin.GetEntries();
					StringBuilder book = new StringBuilder();
					for (int i = 0; i < entries.Count; i++)
						book.Append(entries[i].Index.ToString() + " " + entries[i].Number + " " + entries[i].Name + "\n");
					// The listing ends with the entry count, even when it is zero.
					return book.ToString() + entries.Count.ToString() + " entries";
			}
			return "unknown command: " + words[0];
		}

		/// <summary>
		/// Scans and lists the networks found, numbered for select.
		/// </summary>
		private string scan()
		{
			// Each scan replaces the list that select indexes, so numbers from an earlier scan no
			// longer apply.
			lastScan = plugin.ScanForNetworks();
			StringBuilder list = new StringBuilder();
			// Listing stops at the end of the array or at its first null element. Each entry is
			// cast to Gen3Network for its MCC and MNC.
			for (int i = 0; lastScan != null && i < lastScan.Length && lastScan[i] != null; i++)
				list.Append(i.ToString() + " " + describe(lastScan[i]) + " " + ((Gen3Network)lastScan[i]).MCC + " " + ((Gen3Network)lastScan[i]).MNC + "\n");
			return list.ToString() + "end of scan";
		}

		/// <summary>
		/// Makes the profile of a connect command: bearer, APN, number, user and password.
		/// </summary>
		private Profile profile(string[] words)
		{
			// The expected form is "connect <umts|gprs> <apn> <number> <user> <password>". With
			// fewer words, the index lookups below throw before any profile is returned.
			NetworkInformation network = new NetworkInformation();
			DialupInformation dialup = new DialupInformation();
			UserCredentials credentials = new UserCredentials();
			network.APN = words[2];
			dialup.PhoneNumber = words[3];
			credentials.UserName = words[4];
			credentials.Password = words[5];
			// "umts" builds a Gen3NetworkProfile; any other bearer word builds a
			// Gen25NetworkProfile. Both are named after the APN and share the same three settings
			// objects.
			if (words[1] == "umts")
			{
				Gen3NetworkProfile gen3Profile = new Gen3NetworkProfile();
				gen3Profile.Name = words[2];
				gen3Profile.NetworkInformation = network;
				gen3Profile.DialupInformation = dialup;
				gen3Profile.UserCredentials = credentials;
				return gen3Profile;
			}
			Gen25NetworkProfile gprsProfile = new Gen25NetworkProfile();
			gprsProfile.Name = words[2];
			gprsProfile.NetworkInformation = network;
			gprsProfile.DialupInformation = dialup;
			gprsProfile.UserCredentials = credentials;
			return gprsProfile;
		}

		/// <summary>
		/// Describes a network: its name and state.
		/// </summary>
		private string describe(Network network)
		{
			// A network that is not a Gen3Network has no name here, so its description starts with
			// a space before the state.
			return ((network is Gen3Network) ? ((Gen3Network)network).Name : "") + " " + network.State.ToString();
		}

		/// <summary>
		/// Lists messages as number: text.
		/// </summary>
		private string messages(SMSInfo[] received)
		{
			StringBuilder list = new StringBuilder();
			// A null array gives an empty string. Messages are separated by " | ", as in "+4412:
			// hi | +4413: ok".
			for (int i = 0; received != null && i < received.Length; i++)
				list.Append(((i > 0) ? " | " : "") + received[i].PhoneNo + ": " + received[i].Message);
			return list.ToString();
		}
		#endregion

		#region Events
		/// <summary>
		/// Prints an event.
		/// </summary>
		private void print(string name, NetworkType networkType, string values)
		{
			// Every event line has the form "event <name> <bearer> <values>", for example "event
			// TrafficOccurred GPRS sent 100 received 200".
			Console.WriteLine("event " + name + " " + networkType.ToString() + " " + values);
		}

		/// <summary>
		/// Prints DeviceInitialized.
		/// </summary>
		private void onDeviceInitialized(NetworkType networkType, int code, string message)
		{
			print("DeviceInitialized", networkType, code.ToString() + " " + message);
		}

		/// <summary>
		/// Prints NetworkSwitched.
		/// </summary>
		private void onNetworkSwitched(NetworkType networkType, int code, string message)
		{
			print("NetworkSwitched", networkType, code.ToString() + " " + message);
		}

		/// <summary>
		/// Prints NetworkSelected.
		/// </summary>
		private void onNetworkSelected(NetworkType networkType, int code, string message)
		{
			print("NetworkSelected", networkType, code.ToString() + " " + message);
		}

		/// <summary>
		/// Prints ConnectionStateChanged.
		/// </summary>
		private void onConnectionStateChanged(NetworkType networkType, int code, string message)
		{
			print("ConnectionStateChanged", networkType, code.ToString() + " " + message);
		}

		/// <summary>
		/// Prints SIMSecurityEventOccurred.
		/// </summary>
		private void onSIMSecurityEventOccurred(NetworkType networkType, int code, string message)
		{
			print("SIMSecurityEventOccurred", networkType, code.ToString() + " " + message);
		}

		/// <summary>
		/// Prints NetworkStateChanged.
		/// </summary>
		private void onNetworkStateChanged(NetworkType networkType, int code, string message, NetworkStateType state)
		{
			// The new network state is added after the code and message.
			print("NetworkStateChanged", networkType, code.ToString() + " " + message + " " + state.ToString());
		}

		/// <summary>
		/// Prints SignalStrengthChanged.
		/// </summary>
		private void onSignalStrengthChanged(NetworkType networkType, SignalStrengthType signalStrength)
		{
			print("SignalStrengthChanged", networkType, signalStrength.ToString());
		}

		/// <summary>
		/// Prints TrafficOccurred.
		/// </summary>
		private void onTrafficOccurred(NetworkType networkType, int sentBytes, int receivedBytes)
		{
			print("TrafficOccurred", networkType, "sent " + sentBytes.ToString() + " received " + receivedBytes.ToString());
		}

		/// <summary>
		/// Prints SMSArrived.
		/// </summary>
		private void onSMSArrived(NetworkType networkType, SMSInfo[] received)
		{
			// Messages that arrive together are printed on one line in the same form as inbox.
			print("SMSArrived", networkType, messages(received));
		}
		#endregion
	}
}
