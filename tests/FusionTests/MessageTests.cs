/*
 * xUnit tests drive FusionPlugin through a Card, which runs a modem process on a pseudo-terminal
 * with its own copy of the settings and records each plug-in event as a "name type values" string.
 * Each test opens the device first. It then calls plug-in methods and asserts on their return
 * values and on ConnectionException codes, or waits with Card.WaitFor for an event that matches a
 * regular expression. Disposing the card closes the device and kills the modem process.
 */
using System;
using System.Net;
using System.Net.Sockets;
using ClientInterfaces;
using PhonebookInterfaces;
using Xunit;

namespace FusionTests
{
	public class MessageTests
	{
		/// <summary>
		/// Only number and text are set, which is all the send calls here need.
		/// </summary>
		static SMSInfo Text(string number, string message)
		{
			SMSInfo sms = new SMSInfo();
			sms.PhoneNo = number;
			sms.Message = message;
			return sms;
		}

		[Fact]
		public void StoredMessagesAndATextToTheSIMsOwnNumberArrive()
		{
			using (Card card = new Card())
			{
				card.Plugin.OpenDevice();
				Assert.True(card.Plugin.SendSMS(Text("+15550100", "Note to self")) > 0);
				// The backslashes escape the regex metacharacters + and |, and $ makes the event
				// end right after the message sent to self.
				card.WaitFor("SMSArrived UMTS \\+15550123: Welcome to Test Net One \\| \\+15550100: Note to self$");
			}
		}

		[Fact]
		public void SettingsAreReadAndChangedAndMessagesSent()
		{
			using (Card card = new Card())
			{
				card.Plugin.OpenDevice();
				Assert.Equal("+15550199", card.Plugin.Settings.ServiceCentreNo);
				SMSSettings settings = new SMSSettings();
				settings.ServiceCentreNo = "+15550188";
				card.Plugin.Settings = settings;
				SMSSettings refused = new SMSSettings();
				refused.ServiceCentreNo = "centre";
				card.Plugin.Settings = refused;
				// The number set on the first assignment still reads back, so the assignment with
				// "centre" left the stored value unchanged.
				Assert.Equal("+15550188", card.Plugin.Settings.ServiceCentreNo);

				Assert.Equal(1, card.Plugin.SendSMS(Text("+15550177", "Hello")));
				// The expected value climbs from 1 to 2 over two accepted sends, and a PDU holding
				// non-hex characters gives 0.
				Assert.Equal(2, card.Plugin.SendSMS("0001000B915155107177F7000005C8329BFD06"));
				Assert.Equal(0, card.Plugin.SendSMS("0001000B9151551071ZZ"));
				SMSInfo[] inbox = card.Plugin.ReadAllSMS(SMSFlag.All);
				Assert.Equal("+15550123 Welcome to Test Net One", inbox[0].PhoneNo + " " + inbox[0].Message);
				// Sent messages are not in the inbox; only the welcome message is.
				Assert.Single(inbox);
			}
		}

		[Fact]
		public void ALockedSIMGivesNoServiceCentreAndSendsNothing()
		{
			// "pinlock=on" becomes a key=value line in this card's settings copy, replacing any
			// line with the same key.
			using (Card card = new Card("pinlock=on"))
			{
				card.Plugin.OpenDevice();
				Assert.Equal("", card.Plugin.Settings.ServiceCentreNo);
				Assert.Equal(0, card.Plugin.SendSMS(Text("+15550177", "Hello")));
			}
		}

		[Fact]
		public void PhonebookKeepsSavedEntriesAndRefusesABadIndex()
		{
			using (Card card = new Card())
			{
				card.Plugin.OpenDevice();
				Assert.True(card.Plugin.SetActiveMemory("SM"));
				Assert.False(card.Plugin.SetActiveMemory("XX"));
				PhonebookEntry entry = new PhonebookEntry();
				entry.Number = "+15550111";
				entry.Name = "Ann Lee";
				Assert.True(card.Plugin.SaveEntry(entry));
				PhonebookCollection entries = card.Plugin.GetEntries();
				Assert.Single(entries);
				Assert.Equal("1 +15550111 Ann Lee", entries[0].Index + " " + entries[0].Number + " " + entries[0].Name);
				PhonebookMemory memory = card.Plugin.GetMemorySettings();
				Assert.Equal("1 of 10", memory.UsedLocations + " of " + memory.TotalLocations);
				// With TotalLocations at 10, index 11 lies past the last location, so the save is
				// expected to fail.
				entry.Index = 11;
				Assert.False(card.Plugin.SaveEntry(entry));
			}
		}
	}

	public class ConnectionTests
	{
		internal static Gen3NetworkProfile UMTSProfile()
		{
			Gen3NetworkProfile profile = new Gen3NetworkProfile();
			profile.Name = "internet";
			profile.NetworkInformation.APN = "internet";
			profile.DialupInformation.PhoneNumber = "*99#";
			profile.UserCredentials.UserName = "user";
			return profile;
		}

		[Fact]
		public void ConnectsReportsTrafficAndDisconnects()
		{
			using (Card card = new Card())
			{
				card.Plugin.OpenDevice();
				Assert.True(card.Plugin.Connect(UMTSProfile()));
				// WaitFor searches from the first event each time, so these two waits do not check
				// which state came first.
				card.WaitFor("ConnectionStateChanged UMTS 10207 ");
				card.WaitFor("ConnectionStateChanged UMTS 10202 ");
				Assert.True(IPAddress.IsLoopback(IPAddress.Parse(card.Plugin.ConnectInfo.IPAddress)));
				using (UdpClient udp = new UdpClient())
					for (int i = 0; i < 5; i++)
						udp.Send(new byte[200], 200, new IPEndPoint(IPAddress.Loopback, 9));
				card.WaitFor("TrafficOccurred UMTS [1-9]\\d* [1-9]");
				// The mark makes the next wait search only events raised after Disconnect, so an
				// earlier 10204 cannot satisfy it.
				int mark = card.Events.Length;
				Assert.True(card.Plugin.Disconnect());
				card.WaitFor("ConnectionStateChanged UMTS 10204 ", mark);
				Assert.Equal("", card.Plugin.ConnectInfo.IPAddress);
				mark = card.Events.Length;
				Assert.True(card.Plugin.AbortConnection());
				card.WaitFor("ConnectionStateChanged UMTS 10204 ", mark);
			}
		}

		[Fact]
		public void AWrongProfileOrEntryFailsAndTheDeviceStaysUsable()
		{
			using (Card card = new Card())
			{
				card.Plugin.OpenDevice();
				Assert.Equal(10203, Assert.Throws<ConnectionException>(() => card.Plugin.Connect(new Gen25NetworkProfile())).Code);
				Assert.Equal(10203, Assert.Throws<ConnectionException>(() => card.Plugin.Connect(new Profile())).Code);
				// An empty device name makes Connect throw, with the inner exception message
				// containing 623; restoring the name shows the device still connects.
				card.Device.Name = "";
				ConnectionException failed = Assert.Throws<ConnectionException>(() => card.Plugin.Connect(UMTSProfile()));
				Assert.Equal(10203, failed.Code);
				Assert.Contains("623", failed.InnerException.Message);
				card.Device.Name = "Fusion";
				Assert.True(card.Plugin.Connect(UMTSProfile()));
				Assert.True(card.Plugin.Disconnect());
			}
		}
	}
}
