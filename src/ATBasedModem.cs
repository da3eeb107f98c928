using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ClientInterfaces;
using PhonebookInterfaces;

namespace ATCommands
{
	/// <summary>
	/// Whether a command reads a setting or writes it.
	/// </summary>
	public enum ATCommandType
	{
		Read,
		Write
	}

	/// <summary>
	/// A modem driven by AT commands (3GPP TS 27.005 and 27.007) on its port.
	/// </summary>
	public class ATBasedModem: IDisposable
	{
		#region Variables
		// The GSM 7-bit default alphabet (3GPP TS 23.038), indexed by septet.
		private const string gsmAlphabet = "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞ\u001BÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?" +
			"¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";
		private FileStream port;
		private Thread thrdReader;
		private StringBuilder received = new StringBuilder();
		#endregion

		#region Port Methods
		/// <summary>
		/// Opens the port and starts gathering what the modem sends.
		/// </summary>
		/// <param name="portName">Path of the port.</param>
		public void Open(string portName)
		{
			port = new FileStream(portName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
			thrdReader = new Thread(new ThreadStart(readPort));
			thrdReader.IsBackground = true;
			thrdReader.Start();
		}

		/// <summary>
		/// Closes the port.
		/// </summary>
		public void Close()
		{
			FileStream openPort = port;
			port = null;
			if (openPort != null)
				openPort.Close();
		}

		/// <summary>
		/// Releases the port.
		/// </summary>
		public void Dispose()
		{
			Close();
		}

		/// <summary>
		/// Flushes the port.
		/// </summary>
		/// <param name="discardReceived">If set to <c>true</c> drops what was received and not read.</param>
		public void Flush(bool discardReceived)
		{
			lock(received)
			{
				if (discardReceived == true)
					received.Length = 0;
			}
			port.Flush();
		}

		/// <summary>
		/// Gathers what the modem sends until the port is closed.
		/// </summary>
		private void readPort()
		{
			FileStream readFrom = port;
			byte[] buffer = new byte[512];
			int count;
			try
			{
				while (port == readFrom)
				{
					// A read that times out on the line returns nothing; the loop then looks
					// again whether the port was closed.
					count = readFrom.Read(buffer, 0, buffer.Length);
					lock(received)
					{
						received.Append(Encoding.ASCII.GetString(buffer, 0, count));
						Monitor.PulseAll(received);
					}
				}
			}
			catch
			{
				// The port was closed or the modem went away.
			}
		}

		/// <summary>
		/// Sends a command and waits for its final result code.
		/// </summary>
		/// <param name="command">Command.</param>
		/// <returns>The lines between the echo and the final result code, or the code itself.</returns>
		public string Write(string command)
		{
			return Write(command, 3000);
		}

		/// <summary>
		/// Sends a command and waits for its final result code.
		/// </summary>
		/// <param name="command">Command.</param>
		/// <param name="timeout">Milliseconds to wait.</param>
		/// <returns>The lines between the echo and the final result code, the code itself, or "" on a timeout.</returns>
		public string Write(string command, int timeout)
		{
			return send(command + "\r", timeout, false);
		}

		/// <summary>
		/// Sends text and waits for the answer.
		/// </summary>
		/// <param name="text">Text.</param>
		/// <param name="timeout">Milliseconds to wait.</param>
		/// <param name="untilPrompt">If set to <c>true</c> the "> " prompt also ends the wait, answering ">".</param>
		private string send(string text, int timeout, bool untilPrompt)
		{
			byte[] data = Encoding.ASCII.GetBytes(text);
			DateTime endTime = DateTime.Now.AddMilliseconds(timeout);
			string answer;
			lock(received)
			{
				received.Length = 0;
				port.Write(data, 0, data.Length);
				port.Flush();
				while ((answer = takeAnswer(text.Trim(), untilPrompt)) == null)
				{
					TimeSpan left = endTime - DateTime.Now;
					if (left.TotalMilliseconds <= 0)
						return "";
					Monitor.Wait(received, left);
				}
			}
			return answer;
		}

		/// <summary>
		/// Takes the answer from what was received, or null while it is not complete.
		/// </summary>
		/// <param name="echo">The sent text, which the modem echoes first.</param>
		/// <param name="untilPrompt">If set to <c>true</c> the "> " prompt completes the answer.</param>
		private string takeAnswer(string echo, bool untilPrompt)
		{
			string text = received.ToString();
			if (untilPrompt == true && text.IndexOf("> ") >= 0)
				return ">";

			bool echoed = false;
			StringBuilder lines = new StringBuilder();
			string[] parts = text.Split('\n');
			// The last part has no line end yet.
			for (int i = 0; i < parts.Length - 1; i++)
			{
				string line = parts[i].Trim();
				if (line == echo)
				{
					// What came before the echo is a late answer to an earlier command.
					echoed = true;
					lines.Length = 0;
				}
				else if (echoed == true && line.Length > 0)
				{
					if (line == "OK" || line == "ERROR" || line == "NO CARRIER" || line.StartsWith("+CME ERROR:") || line.StartsWith("+CMS ERROR:"))
						return (lines.Length > 0) ? lines.ToString() : line;
					if (lines.Length > 0)
						lines.Append("\r\n");
					lines.Append(line);
				}
			}
			return null;
		}

		/// <summary>
		/// Sends a setting and throws when the modem does not answer OK.
		/// </summary>
		/// <param name="command">Command.</param>
		private void writeExpectingOK(string command)
		{
			string answer = Write(command);
			if (answer != "OK")
				throw new Exception(command + " answered " + (answer.Length > 0 ? answer : "nothing"));
		}

		/// <summary>
		/// Takes the first number that follows the prefix in the answer, or -1.
		/// </summary>
		/// <param name="answer">Answer.</param>
		/// <param name="prefix">Pattern before the number.</param>
		private int numberAfter(string answer, string prefix)
		{
			Match match = Regex.Match(answer, prefix + @"(\d+)");
			return (match.Success == true) ? int.Parse(match.Groups[1].Value) : -1;
		}
		#endregion

		#region Identity and Radio
		/// <summary>
		/// Gets the IMSI of the SIM.
		/// </summary>
		public string IMSI
		{
			get { return Write("AT+CIMI"); }
		}

		/// <summary>
		/// Gets the model.
		/// </summary>
		public string ModelID
		{
			get { return Write("AT+CGMM"); }
		}

		/// <summary>
		/// Gets the manufacturer.
		/// </summary>
		public string ManufacturerID
		{
			get { return Write("AT+CGMI"); }
		}

		/// <summary>
		/// Gets the firmware revision.
		/// </summary>
		public string RevisionNumber
		{
			get { return Write("AT+CGMR"); }
		}

		/// <summary>
		/// Gets the serial number (IMEI).
		/// </summary>
		public string SerialNumber
		{
			get { return Write("AT+CGSN"); }
		}

		/// <summary>
		/// Gets or sets whether the radio is on.
		/// </summary>
		public bool Power
		{
			get { return Write("AT+CFUN?").IndexOf("+CFUN: 1") >= 0; }
			set { writeExpectingOK((value == true) ? "AT+CFUN=1" : "AT+CFUN=4"); }
		}

		/// <summary>
		/// Sets whether errors are reported as +CME ERROR codes.
		/// </summary>
		public bool ExtendedError
		{
			set { Write((value == true) ? "AT+CMEE=1" : "AT+CMEE=0"); }
		}

		/// <summary>
		/// Gets the signal strength.
		/// </summary>
		public SignalStrengthType Rssi
		{
			get
			{
				int rssi = numberAfter(Write("AT+CSQ"), @"\+CSQ:\s*");
				if (rssi == 1)
					return SignalStrengthType.minus111dBm;
				if (rssi >= 2 && rssi <= 30)
					return SignalStrengthType.minus109ToMinus53dBm;
				if (rssi == 31)
					return SignalStrengthType.moreThan51dBm;
				// 0, 99 (not known) and a failed read.
				return SignalStrengthType.lessThanMinus113dBm;
			}
		}
		#endregion

		#region SIM
		/// <summary>
		/// Reads the SIM's state, or enters a PIN, or a PUK with a new PIN.
		/// </summary>
		/// <param name="type">Read or Write.</param>
		/// <param name="pinOrPuk">PIN, or PUK when newPin is given.</param>
		/// <param name="newPin">New PIN.</param>
		/// <returns>A SIMStateTypes on Read, the modem's answer on Write.</returns>
		public object Pin(ATCommandType type, string pinOrPuk, string newPin)
		{
			if (type == ATCommandType.Write)
			{
				if (newPin == null || newPin.Length == 0)
					return Write("AT+CPIN=\"" + pinOrPuk + "\"");
				return Write("AT+CPIN=\"" + pinOrPuk + "\",\"" + newPin + "\"");
			}

			SIMStateTypes state = new SIMStateTypes();
			string answer = Write("AT+CPIN?");
			if (answer.StartsWith("+CPIN:") == true)
			{
				state.setStatus(SIMStateType.SIMPresent, true);
				if (answer.IndexOf("SIM PIN") >= 0)
					state.setStatus(SIMStateType.PINRequired, true);
				if (answer.IndexOf("SIM PUK") >= 0)
				{
					state.setStatus(SIMStateType.PUKRequired, true);
					state.setStatus(SIMStateType.SIMBlocked, true);
				}
			}
			return state;
		}

		/// <summary>
		/// Turns the SIM's PIN lock on or off.
		/// </summary>
		/// <param name="pin">PIN.</param>
		/// <param name="enabled">If set to <c>true</c> the SIM asks for its PIN.</param>
		public void SetSIMLock(string pin, bool enabled)
		{
			writeExpectingOK("AT+CLCK=\"SC\"," + ((enabled == true) ? "1" : "0") + ",\"" + pin + "\"");
		}

		/// <summary>
		/// Changes the SIM's PIN.
		/// </summary>
		/// <param name="oldPin">Old PIN.</param>
		/// <param name="newPin">New PIN.</param>
		public void ChangePIN(string oldPin, string newPin)
		{
			writeExpectingOK("AT+CPWD=\"SC\",\"" + oldPin + "\",\"" + newPin + "\"");
		}
		#endregion

		#region Network
		/// <summary>
		/// Turns network registration reports on or off, or reads the registration.
		/// </summary>
		/// <param name="type">Read or Write.</param>
		/// <param name="enable">If set to <c>true</c> reports are on.</param>
		/// <returns>A Gen3Network with the state on Read, the modem's answer on Write.</returns>
		public object NetworkRegStatus(ATCommandType type, bool enable)
		{
			return registration("+CREG", type, enable);
		}

		/// <summary>
		/// Turns GPRS registration reports on or off, or reads the registration.
		/// </summary>
		/// <param name="type">Read or Write.</param>
		/// <param name="enable">If set to <c>true</c> reports are on.</param>
		/// <returns>A Gen3Network with the state on Read, the modem's answer on Write.</returns>
		public object GPRSRegStatus(ATCommandType type, bool enable)
		{
			return registration("+CGREG", type, enable);
		}

		/// <summary>
		/// Writes or reads a registration setting.
		/// </summary>
		private object registration(string command, ATCommandType type, bool enable)
		{
			if (type == ATCommandType.Write)
				return Write("AT" + command + "=" + ((enable == true) ? "1" : "0"));

			// The answer is <n>,<stat>; stat 1 is home and 5 is roaming.
			Gen3Network network = new Gen3Network();
			int stat = numberAfter(Write("AT" + command + "?"), @"\" + command + @":\s*\d+,");
			network.State = (stat == 1 || stat == 5) ? NetworkStateType.available : NetworkStateType.denied;
			return network;
		}

		/// <summary>
		/// Reads the current operator, or selects one by name.
		/// </summary>
		/// <param name="type">Read or Write.</param>
		/// <param name="name">Name of the operator to select.</param>
		/// <returns>A Gen3Network with the operator's name on Read, the modem's answer on Write.</returns>
		public object NetworkOperator(ATCommandType type, string name)
		{
			if (type == ATCommandType.Write)
				return Write("AT+COPS=1,0,\"" + name + "\"");

			Gen3Network network = new Gen3Network();
			Match match = Regex.Match(Write("AT+COPS?"), "\\+COPS:\\s*\\d+,\\d+,\"([^\"]*)\"");
			if (match.Success == true)
				network.Name = match.Groups[1].Value;
			return network;
		}

		/// <summary>
		/// Attaches to or detaches from GPRS. Only writing is supported.
		/// </summary>
		/// <param name="type">Write.</param>
		/// <param name="attach">If set to <c>true</c> attach.</param>
		/// <returns>The modem's answer.</returns>
		public object AttachGPRS(ATCommandType type, bool attach)
		{
			return Write((attach == true) ? "AT+CGATT=1" : "AT+CGATT=0");
		}

		/// <summary>
		/// Writes the first PDP context. Only writing is supported.
		/// </summary>
		/// <param name="type">Write.</param>
		/// <param name="apn">Apn.</param>
		/// <param name="dataCompression">If set to <c>true</c> data compression.</param>
		/// <param name="headerCompression">If set to <c>true</c> header compression.</param>
		/// <returns>The modem's answer.</returns>
		public object PDPContext(ATCommandType type, string apn, bool dataCompression, bool headerCompression)
		{
			return Write("AT+CGDCONT=1,\"IP\",\"" + apn + "\",\"\"," + ((dataCompression == true) ? "1" : "0") + "," + ((headerCompression == true) ? "1" : "0"));
		}
		#endregion

		#region Phonebook
		/// <summary>
		/// Selects the phonebook memory.
		/// </summary>
		/// <param name="memory">Memory, such as "SM".</param>
		/// <returns><c>true</c> when the modem accepts it.</returns>
		public bool SetPreferredPhonebook(string memory)
		{
			return Write("AT+CPBS=\"" + memory + "\"") == "OK";
		}

		/// <summary>
		/// Reads the size of the selected phonebook memory.
		/// </summary>
		/// <param name="memory">Not used: the selected memory is read.</param>
		/// <param name="total">Total locations.</param>
		/// <param name="used">Used locations.</param>
		public void GetPreferredPhonebook(string memory, ref int total, ref int used)
		{
			Match match = Regex.Match(Write("AT+CPBS?"), "\\+CPBS:\\s*\"[^\"]*\",(\\d+),(\\d+)");
			if (match.Success == true)
			{
				used = int.Parse(match.Groups[1].Value);
				total = int.Parse(match.Groups[2].Value);
			}
		}

		/// <summary>
		/// Writes an entry, at its index or, where the index is 0, at the first free one.
		/// </summary>
		/// <param name="entry">Entry.</param>
		public void WriteEntry(PhonebookEntry entry)
		{
			string numberType = (entry.Number.StartsWith("+") == true) ? "145" : "129";
			string index = (entry.Index == 0) ? "" : entry.Index.ToString();
			writeExpectingOK("AT+CPBW=" + index + ",\"" + entry.Number + "\"," + numberType + ",\"" + entry.Name + "\"");
		}

		/// <summary>
		/// Reads the entries from 1 to count.
		/// </summary>
		/// <param name="count">Count.</param>
		public PhonebookCollection ReadEntries(int count)
		{
			PhonebookCollection entries = new PhonebookCollection();
			foreach (Match match in Regex.Matches(Write("AT+CPBR=1," + count.ToString()), "\\+CPBR:\\s*(\\d+),\"([^\"]*)\",\\d+,\"([^\"]*)\""))
			{
				PhonebookEntry entry = new PhonebookEntry();
				entry.Index = int.Parse(match.Groups[1].Value);
				entry.Number = match.Groups[2].Value;
				entry.Name = match.Groups[3].Value;
				entries.Add(entry);
			}
			return entries;
		}
		#endregion

		#region SMS
		/// <summary>
		/// Gets or sets the service centre number. Where none can be read, the modem's answer is given.
		/// </summary>
		public string ServiceCentreNo
		{
			get
			{
				string answer = Write("AT+CSCA?");
				Match match = Regex.Match(answer, "\\+CSCA:\\s*\"([^\"]*)\"");
				return (match.Success == true) ? match.Groups[1].Value : answer;
			}
			set { writeExpectingOK("AT+CSCA=\"" + value + "\""); }
		}

		/// <summary>
		/// Sets PDU mode (true) or text mode (false).
		/// </summary>
		public bool IsPDU
		{
			set { Write((value == true) ? "AT+CMGF=0" : "AT+CMGF=1"); }
		}

		/// <summary>
		/// Selects the memory that messages are read from, written to and received in.
		/// </summary>
		/// <param name="memory">Memory, such as "SM".</param>
		public void SetPreferredStore(string memory)
		{
			Write("AT+CPMS=\"" + memory + "\",\"" + memory + "\",\"" + memory + "\"");
		}

		/// <summary>
		/// Sends a text in text mode.
		/// </summary>
		/// <param name="number">Number.</param>
		/// <param name="numberType">Type of the number (129 or 145).</param>
		/// <param name="text">Text.</param>
		/// <returns>The message reference, or 0 on failure.</returns>
		public int SendMessage(string number, string numberType, string text)
		{
			return sendAfterPrompt("AT+CMGS=\"" + number + "\"," + numberType.Trim(), text);
		}

		/// <summary>
		/// Sends an SMS-SUBMIT PDU in PDU mode.
		/// </summary>
		/// <param name="pdu">PDU in hexadecimal, starting with the service centre part.</param>
		/// <returns>The message reference, or 0 on failure.</returns>
		public int SendMessage(string pdu)
		{
			// The length counts the octets after the service centre part.
			int length = pdu.Length / 2 - Convert.ToInt32(pdu.Substring(0, 2), 16) - 1;
			return sendAfterPrompt("AT+CMGS=" + length.ToString(), pdu);
		}

		/// <summary>
		/// Sends the command, then the body at the "> " prompt, closed by Ctrl-Z.
		/// </summary>
		private int sendAfterPrompt(string command, string body)
		{
			if (send(command + "\r", 3000, true) != ">")
				return 0;
			return Math.Max(numberAfter(send(body + "\u001A", 30000, false), @"\+CMGS:\s*"), 0);
		}

		/// <summary>
		/// Reads the received messages in PDU mode.
		/// </summary>
		/// <param name="unread">Unread messages.</param>
		/// <param name="read">Read messages.</param>
		/// <param name="stored">Stored messages.</param>
		public SMSInfo[] ReadAllSMS(bool unread, bool read, bool stored)
		{
			int status = (unread && read && stored) ? 4 : (unread ? 0 : (read ? 1 : 2));
			ArrayList messages = new ArrayList();
			string[] lines = Write("AT+CMGL=" + status.ToString(), 10000).Split('\n');
			// Each +CMGL: line is followed by its PDU.
			for (int i = 0; i < lines.Length - 1; i++)
			{
				if (lines[i].StartsWith("+CMGL:") == true)
				{
					SMSInfo message = decodeDeliver(lines[i + 1].Trim());
					if (message != null)
						messages.Add(message);
				}
			}
			return (SMSInfo[])messages.ToArray(typeof(SMSInfo));
		}

		/// <summary>
		/// Decodes an SMS-DELIVER PDU (3GPP TS 23.040), or gives null for another kind.
		/// </summary>
		/// <param name="pdu">PDU in hexadecimal.</param>
		private SMSInfo decodeDeliver(string pdu)
		{
			byte[] octets = new byte[pdu.Length / 2];
			for (int i = 0; i < octets.Length; i++)
				octets[i] = Convert.ToByte(pdu.Substring(i * 2, 2), 16);

			int pos = octets[0] + 1;
			if ((octets[pos] & 0x03) != 0)
				return null;

			// The originating address: its digit count, its type, then the digits in swapped
			// semi-octets.
			int digits = octets[pos + 1];
			StringBuilder number = new StringBuilder(((octets[pos + 2] & 0x70) == 0x10) ? "+" : "");
			pos += 3;
			for (int i = 0; i < digits; i++)
				number.Append(((i % 2 == 0) ? (octets[pos + i / 2] & 0x0F) : (octets[pos + i / 2] >> 4)).ToString("X"));
			pos += (digits + 1) / 2;

			// Protocol identifier, data coding scheme, then a time stamp of seven octets.
			int coding = octets[pos + 1];
			int length = octets[pos + 9];
			pos += 10;

			SMSInfo message = new SMSInfo();
			message.PhoneNo = number.ToString();
			if ((coding & 0x0C) == 0x08)
				message.Message = Encoding.BigEndianUnicode.GetString(octets, pos, length);
			else
			{
				// length counts septets, packed seven bits each from the lowest bit on.
				StringBuilder text = new StringBuilder();
				for (int i = 0; i < length; i++)
				{
					int bit = i * 7;
					int septet = octets[pos + bit / 8] >> (bit % 8);
					if (bit % 8 > 1)
						septet |= octets[pos + bit / 8 + 1] << (8 - bit % 8);
					text.Append(gsmAlphabet[septet & 0x7F]);
				}
				message.Message = text.ToString();
			}
			return message;
		}
		#endregion
	}
}
