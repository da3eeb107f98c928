// Stand-in for the GSM/UMTS PC card, a device that is not here. It answers the AT commands
// that the plug-in sends, on its standard input and output, which socat joins to a
// pseudo-terminal. Its answers come from its state, started from a settings file
// (stubs/modem.conf) and changed by the commands it receives.
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ModemStandIn
{
	/// <summary>
	/// A GSM/UMTS modem with a SIM, answering AT commands.
	/// </summary>
	public class Modem
	{
		#region Variables
		// The GSM 7-bit default alphabet (3GPP TS 23.038), indexed by septet.
		private const string gsmAlphabet = "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞ\u001BÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?" +
			"¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";
		private string settingsPath;
		private string settingsText;
		private Hashtable settings;
		private Hashtable reportModes = new Hashtable();
		private Stream output;
		private bool echo = true;
		private bool extendedErrors;
		private bool radioOn = true;
		private bool simPresent;
		private string pin;
		private string puk;
		private bool pinNeeded;
		private bool pukNeeded;
		private int pinTries = 3;
		private string manualOperator;
		private string operatingMode = "3,2";
		private string band;
		private string pdpContext = "";
		private bool attached;
		private string[] phonebook;
		private bool pduMode = true;
		private string serviceCentre;
		private int messageCapacity;
		private ArrayList messages = new ArrayList();
		private int messageReference;
		private string pendingSend;
		#endregion

		#region Start
		/// <summary>
		/// Starts the modem on its standard input and output.
		/// </summary>
		/// <param name="args">The settings file.</param>
		public static void Main(string[] args)
		{
			Modem modem = new Modem(args[0], Console.OpenStandardOutput());
			modem.Run(Console.OpenStandardInput());
		}

		/// <summary>
		/// Creates the modem from its settings.
		/// </summary>
		/// <param name="path">Settings file.</param>
		/// <param name="output">Where the answers go.</param>
		public Modem(string path, Stream output)
		{
			this.output = output;
			settingsPath = path;
			reloadSettings();
			simPresent = (get("sim") == "present");
			pin = get("pin");
			puk = get("puk");
			pinNeeded = (get("pinlock") == "on");
			pukNeeded = (get("blocked") == "on");
			band = get("band");
			phonebook = new string[int.Parse(get("phonebook")) + 1];
			serviceCentre = get("smsc");
			messageCapacity = int.Parse(get("smscapacity"));
			for (int i = 1; settings.ContainsKey("sms" + i.ToString()); i++)
			{
				string[] message = get("sms" + i.ToString()).Split(new char[]{':'}, 2);
				storeMessage(message[0], message[1]);
			}
		}

		/// <summary>
		/// Reads commands, and the bodies of messages, until the input ends.
		/// </summary>
		/// <param name="input">Input.</param>
		public void Run(Stream input)
		{
			StringBuilder line = new StringBuilder();
			int b;
			while ((b = input.ReadByte()) >= 0)
			{
				if (echo == true)
					send(((char)b).ToString());
				if (pendingSend != null && b == 0x1A)
				{
					// Ctrl-Z ends the body of a message.
					reply(sendMessage(line.ToString().Trim()));
					line.Length = 0;
				}
				else if (pendingSend == null && b == '\r')
				{
					string command = line.ToString().Trim();
					line.Length = 0;
					if (command.Length > 0)
						reply(answer(command));
				}
				else if (b != '\n')
					line.Append((char)b);
			}
		}
		#endregion

		#region Helpers
		/// <summary>
		/// Reads the settings again when the file has changed.
		/// </summary>
		private void reloadSettings()
		{
			string text = File.ReadAllText(settingsPath);
			if (text == settingsText)
				return;
			settingsText = text;
			settings = new Hashtable();
			foreach (string line in text.Split('\n'))
			{
				int equals = line.IndexOf('=');
				if (line.StartsWith("#") == false && equals > 0)
					settings[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
			}
		}

		/// <summary>
		/// Gets a setting, or "" where it is missing.
		/// </summary>
		private string get(string key)
		{
			return (settings.ContainsKey(key) == true) ? (string)settings[key] : "";
		}

		/// <summary>
		/// Writes text to the line.
		/// </summary>
		private void send(string text)
		{
			byte[] data = Encoding.ASCII.GetBytes(text);
			output.Write(data, 0, data.Length);
			output.Flush();
		}

		/// <summary>
		/// Writes an answer between line ends, unless there is none.
		/// </summary>
		private void reply(string text)
		{
			if (text != null)
				send("\r\n" + text + "\r\n");
		}

		/// <summary>
		/// An answer: its information lines, if any, then OK.
		/// </summary>
		private string ok(string information)
		{
			return (information.Length > 0) ? information + "\r\n\r\nOK" : "OK";
		}

		/// <summary>
		/// An error: +CME ERROR with its code after AT+CMEE=1, else ERROR.
		/// </summary>
		private string error(int code)
		{
			return (extendedErrors == true) ? "+CME ERROR: " + code.ToString() : "ERROR";
		}

		/// <summary>
		/// The error for a SIM that is absent or locked, or null when it is ready.
		/// </summary>
		private string simError()
		{
			if (simPresent == false)
				return error(10);
			if (pukNeeded == true)
				return error(12);
			if (pinNeeded == true)
				return error(11);
			return null;
		}

		/// <summary>
		/// Checks a PIN; three wrong ones in a row block the SIM until its PUK is given.
		/// </summary>
		private bool checkPin(string code)
		{
			if (code == pin)
			{
				pinTries = 3;
				return true;
			}
			pinTries--;
			if (pinTries == 0)
				pukNeeded = true;
			return false;
		}

		/// <summary>
		/// Gets the registration state named by the setting, 0 while the radio is off or the SIM is not ready.
		/// </summary>
		private string registration(string key)
		{
			return (radioOn == true && simError() == null) ? get(key) : "0";
		}

		/// <summary>
		/// Gets the code of the current operator: the one selected by hand, or the home one.
		/// </summary>
		private string currentOperator()
		{
			return (manualOperator != null) ? manualOperator : get("home");
		}

		/// <summary>
		/// Gets the operator's name from its code, or its code from its name; null where it is not listed.
		/// </summary>
		private string findOperator(string nameOrCode, bool byName)
		{
			foreach (string entry in get("operators").Split(';'))
			{
				string[] fields = entry.Split(':');
				if (fields.Length == 2 && fields[(byName == true) ? 0 : 1] == nameOrCode)
					return fields[(byName == true) ? 1 : 0];
			}
			return null;
		}
		#endregion

		#region Commands
		/// <summary>
		/// Answers a command, or gives null where the answer comes later.
		/// </summary>
		/// <param name="command">Command.</param>
		private string answer(string command)
		{
			reloadSettings();
			Match m;
			if (command == "ATZ")
			{
				echo = true;
				extendedErrors = false;
				return "OK";
			}
			if (command == "AT")
				return "OK";
			if ((m = Regex.Match(command, "^AT\\+CMEE=([01])$")).Success == true)
			{
				extendedErrors = (m.Groups[1].Value == "1");
				return "OK";
			}
			if (command == "AT+CGMI")
				return ok(get("manufacturer"));
			if (command == "AT+CGMM")
				return ok(get("model"));
			if (command == "AT+CGMR")
				return ok(get("revision"));
			if (command == "AT+CGSN")
				return ok(get("imei"));
			if (command == "AT+CFUN?")
				return ok("+CFUN: " + ((radioOn == true) ? "1" : "4"));
			if ((m = Regex.Match(command, "^AT\\+CFUN=([014])$")).Success == true)
			{
				radioOn = (m.Groups[1].Value == "1");
				return "OK";
			}
			if (command == "AT+CSQ")
				return ok("+CSQ: " + ((radioOn == true) ? get("csq") : "99") + ",99");
			if (command.StartsWith("AT+CPIN") || command.StartsWith("AT+CLCK") || command.StartsWith("AT+CPWD"))
				return answerSIM(command);
			if (command.StartsWith("AT+C") && command.IndexOf("REG") > 0 || command.StartsWith("AT+COPS") || command.StartsWith("AT_OPSYS") || command.StartsWith("AT*EBSE") || command.StartsWith("AT+CG"))
				return answerNetwork(command);
			if (command.StartsWith("AT+CIMI") || command.StartsWith("AT+CPB") || command.StartsWith("AT+CSCA") || command.StartsWith("AT+CM") || command.StartsWith("AT+CPMS"))
			{
				// These need a SIM that is ready.
				if (simError() != null)
					return simError();
				if (command == "AT+CIMI")
					return ok(get("imsi"));
				if (command.StartsWith("AT+CPB") == true)
					return answerPhonebook(command);
				return answerSMS(command);
			}
			return "ERROR";
		}

		/// <summary>
		/// Answers the PIN, PIN lock and PIN change commands.
		/// </summary>
		private string answerSIM(string command)
		{
			Match m;
			if (simPresent == false)
				return error(10);
			if (command == "AT+CPIN?")
				return ok("+CPIN: " + ((pukNeeded == true) ? "SIM PUK" : ((pinNeeded == true) ? "SIM PIN" : "READY")));
			if ((m = Regex.Match(command, "^AT\\+CPIN=\"([^\"]*)\"(,\"([^\"]*)\")?$")).Success == true)
			{
				if (pukNeeded == true)
				{
					// The PUK unblocks the SIM only together with a new PIN.
					if (m.Groups[3].Success == false || m.Groups[1].Value != puk)
						return error(16);
					pin = m.Groups[3].Value;
					pinTries = 3;
					pukNeeded = pinNeeded = false;
					return "OK";
				}
				if (pinNeeded == false)
					return error(3);
				if (checkPin(m.Groups[1].Value) == false)
					return error(16);
				pinNeeded = false;
				return "OK";
			}
			if (simError() != null)
				return simError();
			if ((m = Regex.Match(command, "^AT\\+CLCK=\"SC\",([01]),\"([^\"]*)\"$")).Success == true)
				return (checkPin(m.Groups[2].Value) == true) ? "OK" : error(16);
			if ((m = Regex.Match(command, "^AT\\+CPWD=\"SC\",\"([^\"]*)\",\"([^\"]*)\"$")).Success == true)
			{
				if (checkPin(m.Groups[1].Value) == false)
					return error(16);
				pin = m.Groups[2].Value;
				return "OK";
			}
			return "ERROR";
		}

		/// <summary>
		/// Answers the registration, operator, band and packet data commands.
		/// </summary>
		private string answerNetwork(string command)
		{
			Match m;
			if ((m = Regex.Match(command, "^AT\\+(CG?REG)(\\?|=[012])$")).Success == true)
			{
				if (m.Groups[2].Value != "?")
				{
					reportModes[m.Groups[1].Value] = m.Groups[2].Value.Substring(1);
					return "OK";
				}
				string mode = (reportModes.ContainsKey(m.Groups[1].Value) == true) ? (string)reportModes[m.Groups[1].Value] : "0";
				return ok("+" + m.Groups[1].Value + ": " + mode + "," + registration(m.Groups[1].Value.ToLower()));
			}
			string selection = (manualOperator != null) ? "1" : "0";
			if (command == "AT+COPS?")
			{
				string stat = registration("creg");
				if (stat != "1" && stat != "5")
					return ok("+COPS: " + selection);
				return ok("+COPS: " + selection + ",0,\"" + findOperator(currentOperator(), false) + "\"," + get("act"));
			}
			if (command == "AT+COPS=?")
			{
				if (radioOn == false)
					return error(30);
				StringBuilder list = new StringBuilder("+COPS: ");
				foreach (string entry in get("operators").Split(';'))
				{
					string[] fields = entry.Split(':');
					string status = (fields[1] == currentOperator()) ? "2" : ((get("forbidden").IndexOf(fields[1]) >= 0) ? "3" : "1");
					list.Append("(" + status + ",\"" + fields[0] + "\",\"" + fields[0] + "\",\"" + fields[1] + "\"," + get("act") + "),");
				}
				return ok(list.ToString() + ",(0,1,3,4),(0,1,2)");
			}
			if (command == "AT+COPS=0" || command == "AT+COPS=0,0")
			{
				manualOperator = null;
				return "OK";
			}
			if ((m = Regex.Match(command, "^AT\\+COPS=1,0,\"([^\"]*)\"$")).Success == true)
			{
				string code = findOperator(m.Groups[1].Value, true);
				if (radioOn == false || code == null)
					return error(30);
				if (get("forbidden").IndexOf(code) >= 0)
					return error(32);
				manualOperator = code;
				return "OK";
			}
			if (command == "AT_OPSYS?")
				return ok("_OPSYS: " + operatingMode);
			if ((m = Regex.Match(command, "^AT_OPSYS=(\\d,\\d)$")).Success == true)
			{
				operatingMode = m.Groups[1].Value;
				return "OK";
			}
			if (command == "AT*EBSE?")
				return ok("*EBSE: " + band);
			if ((m = Regex.Match(command, "^AT\\*EBSE=([0-4])$")).Success == true)
			{
				band = m.Groups[1].Value;
				return "OK";
			}
			if ((m = Regex.Match(command, "^AT\\+CGDCONT=(1,\"IP\",.*)$")).Success == true)
			{
				pdpContext = m.Groups[1].Value;
				return "OK";
			}
			if ((m = Regex.Match(command, "^AT\\+CGATT=([01])$")).Success == true)
			{
				attached = (m.Groups[1].Value == "1");
				return "OK";
			}
			return "ERROR";
		}

		/// <summary>
		/// Answers the SIM phonebook commands.
		/// </summary>
		private string answerPhonebook(string command)
		{
			Match m;
			int used = 0;
			for (int i = 1; i < phonebook.Length; i++)
				if (phonebook[i] != null)
					used++;
			if (command == "AT+CPBS?")
				return ok("+CPBS: \"SM\"," + used.ToString() + "," + (phonebook.Length - 1).ToString());
			if ((m = Regex.Match(command, "^AT\\+CPBS=\"(\\w+)\"$")).Success == true)
				return (m.Groups[1].Value == "SM") ? "OK" : error(4);
			if ((m = Regex.Match(command, "^AT\\+CPBW=(\\d*),(\"[^\"]*\",\\d+,\"[^\"]*\")$")).Success == true)
			{
				int index = 1;
				if (m.Groups[1].Value.Length > 0)
					index = int.Parse(m.Groups[1].Value);
				else
					while (index < phonebook.Length && phonebook[index] != null)
						index++;
				if (m.Groups[1].Value.Length == 0 && index == phonebook.Length)
					return error(20);
				if (index < 1 || index >= phonebook.Length)
					return error(21);
				phonebook[index] = m.Groups[2].Value;
				return "OK";
			}
			if ((m = Regex.Match(command, "^AT\\+CPBR=(\\d+),(\\d+)$")).Success == true)
			{
				int first = int.Parse(m.Groups[1].Value);
				int last = int.Parse(m.Groups[2].Value);
				if (first < 1 || last >= phonebook.Length || first > last)
					return error(21);
				StringBuilder entries = new StringBuilder();
				for (int i = first; i <= last; i++)
					if (phonebook[i] != null)
						entries.Append(((entries.Length > 0) ? "\r\n" : "") + "+CPBR: " + i.ToString() + "," + phonebook[i]);
				return ok(entries.ToString());
			}
			return "ERROR";
		}

		/// <summary>
		/// Answers the SMS commands.
		/// </summary>
		private string answerSMS(string command)
		{
			Match m;
			if (command == "AT+CSCA?")
				return ok("+CSCA: \"" + serviceCentre + "\"," + (serviceCentre.StartsWith("+") ? "145" : "129"));
			if ((m = Regex.Match(command, "^AT\\+CSCA=\"([+0-9]+)\"(,\\d+)?$")).Success == true)
			{
				serviceCentre = m.Groups[1].Value;
				return "OK";
			}
			if ((m = Regex.Match(command, "^AT\\+CMGF=([01])$")).Success == true)
			{
				pduMode = (m.Groups[1].Value == "0");
				return "OK";
			}
			if (Regex.IsMatch(command, "^AT\\+CPMS=\"SM\"(,\"SM\"){0,2}$") == true)
			{
				string usage = messages.Count.ToString() + "," + messageCapacity.ToString();
				return ok("+CPMS: " + usage + "," + usage + "," + usage);
			}
			if ((m = Regex.Match(command, (pduMode == true) ? "^AT\\+CMGS=(\\d+)$" : "^AT\\+CMGS=\"([+0-9]+)\",(129|145)$")).Success == true)
			{
				pendingSend = m.Groups[1].Value;
				send("\r\n> ");
				return null;
			}
			if ((m = Regex.Match(command, "^AT\\+CMGL=([0-4])$")).Success == true && pduMode == true)
			{
				StringBuilder list = new StringBuilder();
				for (int i = 0; i < messages.Count; i++)
				{
					string[] message = (string[])messages[i];
					if (m.Groups[1].Value == "4" || m.Groups[1].Value == message[0])
					{
						list.Append(((list.Length > 0) ? "\r\n" : "") + "+CMGL: " + (i + 1).ToString() + "," + message[0] + ",," + lengthAfterCentre(message[1]).ToString() + "\r\n" + message[1]);
						// A received message that was listed is read now.
						if (message[0] == "0")
							message[0] = "1";
					}
				}
				return ok(list.ToString());
			}
			return "ERROR";
		}
		#endregion

		#region Messages
		/// <summary>
		/// Sends the message whose body ended: a text to the pending number, or a PDU of the pending length.
		/// </summary>
		/// <param name="body">Body.</param>
		private string sendMessage(string body)
		{
			string target = pendingSend;
			pendingSend = null;
			if (pduMode == true)
			{
				if (Regex.IsMatch(body, "^([0-9A-Fa-f]{2})+$") == false || lengthAfterCentre(body) != int.Parse(target))
					return (extendedErrors == true) ? "+CMS ERROR: 304" : "ERROR";
			}
			else if (target == get("number"))
				storeMessage(target, body);
			messageReference++;
			return ok("+CMGS: " + messageReference.ToString());
		}

		/// <summary>
		/// Stores a received message as an unread SMS-DELIVER PDU (3GPP TS 23.040) where there is room.
		/// </summary>
		/// <param name="sender">Sender's number.</param>
		/// <param name="text">Text.</param>
		private void storeMessage(string sender, string text)
		{
			if (messages.Count >= messageCapacity)
				return;

			// The text goes in the 7-bit default alphabet, or in UCS2 where it has other characters.
			bool ucs2 = false;
			foreach (char c in text)
				if (gsmAlphabet.IndexOf(c) < 0)
					ucs2 = true;
			byte[] userData;
			int length;
			if (ucs2 == true)
			{
				userData = Encoding.BigEndianUnicode.GetBytes(text);
				length = userData.Length;
			}
			else
			{
				length = text.Length;
				userData = new byte[(length * 7 + 7) / 8];
				for (int i = 0; i < length; i++)
				{
					int septet = gsmAlphabet.IndexOf(text[i]);
					int bit = i * 7;
					userData[bit / 8] |= (byte)(septet << (bit % 8));
					if (bit % 8 > 1)
						userData[bit / 8 + 1] |= (byte)(septet >> (8 - bit % 8));
				}
			}

			StringBuilder pdu = new StringBuilder();
			string centre = address(serviceCentre);
			pdu.Append((centre.Length / 2).ToString("X2") + centre);
			// SMS-DELIVER, then the sender's digit count and address, and protocol identifier 0.
			pdu.Append("04" + sender.TrimStart('+').Length.ToString("X2") + address(sender) + "00");
			pdu.Append((ucs2 == true) ? "08" : "00");
			// The time stamp: year to second and the time zone, each in swapped semi-octets.
			foreach (string part in DateTime.Now.ToString("yy MM dd HH mm ss 00").Split(' '))
				pdu.Append(part.Substring(1, 1) + part.Substring(0, 1));
			pdu.Append(length.ToString("X2") + BitConverter.ToString(userData).Replace("-", ""));
			messages.Add(new string[]{"0", pdu.ToString()});
		}

		/// <summary>
		/// Gets the length of a PDU in octets, not counting its service centre part.
		/// </summary>
		private int lengthAfterCentre(string pdu)
		{
			return pdu.Length / 2 - Convert.ToInt32(pdu.Substring(0, 2), 16) - 1;
		}

		/// <summary>
		/// Encodes a number as its type and its digits in swapped semi-octets.
		/// </summary>
		private string address(string number)
		{
			string digits = number.TrimStart('+');
			if (digits.Length % 2 == 1)
				digits += "F";
			StringBuilder encoded = new StringBuilder(number.StartsWith("+") ? "91" : "81");
			for (int i = 0; i < digits.Length; i += 2)
				encoded.Append(digits.Substring(i + 1, 1) + digits.Substring(i, 1));
			return encoded.ToString();
		}
		#endregion
	}
}
