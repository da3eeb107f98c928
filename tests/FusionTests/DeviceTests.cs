/*
 * Exercises FusionPlugin through a Card, which gives access to the plug-in, its device and its
 * modem and records the plug-in's events as strings with the event name first. The tests cover
 * opening and closing, identity, bands, network watching, operator selection, and SIM PIN and PUK
 * handling. Settings given to Card shape the modem's answers, and Modem.Change alters them during
 * a test. Events that arrive later are awaited with WaitFor, whose optional mark passes over the
 * events recorded before it.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ClientInterfaces;
using CyreZo;
using Xunit;

namespace FusionTests
{
	public class DeviceTests
	{
		[Fact]
		public void OpenReportsItsStepsAndAMissingPortFails()
		{
			using (Card card = new Card())
			{
				Assert.True(card.Plugin.OpenDevice());
				// The third field of each DeviceInitialized event is its code, and the three codes
				// must arrive in this order.
				Assert.Equal(new[] { "10006", "10007", "10004" }, card.Events.Where(e => e.StartsWith("DeviceInitialized")).Select(e => e.Split(' ')[2]));
			}
			// A port path that does not exist makes OpenDevice return false.
			PCCardModem missing = new PCCardModem();
			missing.Port = "/tmp/no-such-fusion-port";
			Assert.False(new FusionPlugin(missing).OpenDevice());
		}

		[Fact]
		public void RefreshReadsTheModemsIdentity()
		{
			using (Card card = new Card())
			{
				card.Plugin.OpenDevice();
				card.Plugin.RefreshDeviceData();
				// Each identity value comes from the modem's settings through the plug-in's
				// refresh.
				Assert.Equal("Example Devices", card.Device.Manufacturer);
				Assert.Equal("FC-3G", card.Device.Driver);
				Assert.Equal("R1A002", card.Device.Firmware);
				Assert.Equal("490154203237518", card.Device.IMEINo);
			}
		}

		[Fact]
		public void CloseReportsTheDeviceRemovedAndAReopenWatchesAndCountsAgain()
		{
			using (Card card = new Card())
			{
				card.Plugin.OpenDevice();
				Assert.True(card.Plugin.CloseDevice());
				// Closing is confirmed by the denied state event, not only by the return value of
				// CloseDevice.
				card.WaitFor("NetworkStateChanged UMTS 10603 Device Removed denied");
				int mark = card.Events.Length;
				Assert.True(card.Plugin.OpenDevice());
				// The mark makes sure the match comes from the reopened device. The trailing space
				// keeps the match to the code field.
				card.WaitFor("NetworkStateChanged UMTS 10602 ", mark);
				Assert.True(card.Plugin.Connect(ConnectionTests.UMTSProfile()));
				// Port 9 is the discard service; the datagram is only there to cause some traffic.
				using (UdpClient udp = new UdpClient())
					udp.Send(new byte[200], 200, new IPEndPoint(IPAddress.Loopback, 9));
				// The pattern is a regular expression that needs nonzero sent and received counts,
				// so it matches only once the statistics have grown.
				card.WaitFor("TrafficOccurred UMTS [1-9]\\d* [1-9]", mark);
			}
		}

		[Fact]
		public void BandsListTheFiveWithTheModemsOneSelected()
		{
			// band=1 makes the second of the five entries the selected one.
			using (Card card = new Card("band=1"))
			{
				card.Plugin.OpenDevice();
				BandsCollection bands = card.Plugin.SupportedBands;
				Assert.Equal(5, bands.Count);
				Assert.Equal(new[] { 1 }, Enumerable.Range(0, 5).Where(i => bands[i].Selected));
				// Selecting another band moves the selection, leaving exactly one band selected.
				Assert.True(card.Plugin.SelectBand(bands[2]));
				Assert.Equal("Dual Band", card.Plugin.ActiveBand.Name);
				Assert.Equal(1, Enumerable.Range(0, 5).Count(i => bands[i].Selected));
			}
		}
	}

	public class NetworkTests
	{
		[Fact]
		public void WatchesUMTSRegistrationUntilItIsLostAndRegainedOnGPRS()
		{
			using (Card card = new Card())
			{
				card.OpenOnNetwork();
				card.WaitFor("NetworkSwitched UMTS 10803");
				Assert.Equal("Test Net One", ((Gen3Network)card.Plugin.Selected).Name);
				Assert.Equal(NetworkStateType.available, card.Plugin.ActiveState);
				int mark = card.Events.Length;
				// The watcher must notice creg dropping to 0 and report the state as denied.
				card.Modem.Change("creg=0");
				card.WaitFor("NetworkStateChanged UMTS 10603 ", mark);
				Assert.Equal(NetworkStateType.denied, card.Plugin.ActiveState);
				mark = card.Events.Length;
				// Access technology 0 is GSM, so once registration returns the plug-in moves to
				// GPRS but keeps the same operator.
				card.Modem.Change("act=0", "creg=1");
				card.WaitFor("NetworkSwitched GPRS 10803", mark);
				card.WaitFor("NetworkStateChanged GPRS 10602 ", mark);
				Assert.Equal(NetworkType.GPRS, card.Plugin.ActiveType);
				Assert.Equal("Test Net One", ((Gen3Network)card.Plugin.Selected).Name);
			}
		}

		[Fact]
		public void OpenedOnGPRSSwitchesToGPRS()
		{
			// With act=0 from the start, the first switch goes straight to GPRS.
			using (Card card = new Card("act=0"))
			{
				card.OpenOnNetwork();
				card.WaitFor("NetworkSwitched GPRS 10803");
				Assert.Equal(NetworkType.GPRS, card.Plugin.ActiveType);
			}
		}

		[Fact]
		public void ReportsTheSignalBand()
		{
			// csq=31 is the top code and is reported as moreThan51dBm.
			using (Card card = new Card("csq=31"))
			{
				card.Plugin.OpenDevice();
				card.WaitFor("SignalStrengthChanged UMTS moreThan51dBm");
			}
		}

		[Fact]
		public void RadioOffDropsSignalAndNetworkAndOnBringsThemBack()
		{
			using (Card card = new Card())
			{
				card.OpenOnNetwork();
				int mark = card.Events.Length;
				// Disabling the plug-in drops the signal to the lowest band and the network state
				// to denied.
				card.Plugin.Enabled = false;
				card.WaitFor("SignalStrengthChanged UMTS lessThanMinus113dBm", mark);
				card.WaitFor("NetworkStateChanged UMTS 10603 ", mark);
				// The watching thread takes up to two of its passes to see the radio off.
				Thread.Sleep(8000);
				mark = card.Events.Length;
				// Enabling it again must bring registration back.
				card.Plugin.Enabled = true;
				card.WaitFor("NetworkStateChanged UMTS 10602 ", mark);
				Assert.True(card.Plugin.Enabled);
			}
		}

		[Fact]
		public void ScanListsOperatorsAndSelectTakesAnAllowedOne()
		{
			using (Card card = new Card())
			{
				card.Plugin.OpenDevice();
				// Null slots in the scan result are dropped before the networks are compared.
				Network[] networks = card.Plugin.ScanForNetworks().Where(n => n != null).ToArray();
				// The forbidden operator is listed as inactive rather than available.
				Assert.Equal(new[] { "Test Net One 001 01 available", "Test Net Two 001 02 available", "Barred Net 001 03 inactive" },
					networks.Cast<Gen3Network>().Select(n => n.Name + " " + n.MCC + " " + n.MNC + " " + n.State));
				// Selecting the barred network fails and leaves selection automatic; selecting an
				// allowed one switches it to manual.
				Assert.False(card.Plugin.SelectNetwork(networks[2]));
				Assert.Equal(NetworkSelectionMode.Automatic, card.Plugin.ModeOfSelection);
				Assert.True(card.Plugin.SelectNetwork(networks[1]));
				Assert.Equal(NetworkSelectionMode.Manual, card.Plugin.ModeOfSelection);
				Assert.Equal("Test Net Two", ((Gen3Network)card.Plugin.Selected).Name);
			}
		}
	}

	public class SIMTests
	{
		[Fact]
		public void ALockedSIMTakesOnlyTheRightPINAndThenRegisters()
		{
			using (Card card = new Card("pinlock=on"))
			{
				Assert.True(card.Plugin.OpenDevice());
				// This event is expected before any PIN is entered; only its code is matched.
				card.WaitFor("SIMSecurityEventOccurred GPRS 50204 ");
				// A wrong PIN is refused. The right one unlocks the SIM, after which the device
				// registers on UMTS and can connect.
				Assert.False(card.Plugin.EnterCredentials("0000", null));
				Assert.True(card.Plugin.EnterCredentials("1234", null));
				card.WaitFor("SIMSecurityEventOccurred GPRS 50206 ");
				card.WaitFor("NetworkSwitched UMTS 10803");
				card.WaitFor("NetworkStateChanged UMTS 10602 ");
				Assert.Equal(NetworkType.UMTS, card.Plugin.ActiveType);
				Assert.Equal("Test Net One", ((Gen3Network)card.Plugin.Selected).Name);
				Assert.True(card.Plugin.Connect(ConnectionTests.UMTSProfile()));
			}
		}

		[Fact]
		public void ABlockedSIMRefusesAWrongPUKAndTakesTheRightOneWithANewPIN()
		{
			using (Card card = new Card("blocked=on"))
			{
				card.Plugin.OpenDevice();
				card.WaitFor("SIMSecurityEventOccurred GPRS 50204 ");
				Assert.True(card.Plugin.SIMStatus.getStatus(SIMStateType.PUKRequired));
				// A wrong PUK leaves both the PUK requirement and the block in place.
				Assert.False(card.Plugin.EnterCredentials("11111111", "5555"));
				Assert.True(card.Plugin.SIMStatus.getStatus(SIMStateType.PUKRequired));
				Assert.True(card.Plugin.SIMStatus.getStatus(SIMStateType.SIMBlocked));
				// The right PUK with a new PIN clears both, and the SIM reports Ready.
				Assert.True(card.Plugin.EnterCredentials("12345678", "4321"));
				card.WaitFor("SIMSecurityEventOccurred GPRS 50206 ");
				Assert.False(card.Plugin.SIMStatus.getStatus(SIMStateType.PUKRequired));
				Assert.False(card.Plugin.SIMStatus.getStatus(SIMStateType.SIMBlocked));
				Assert.True(card.Plugin.SIMStatus.getStatus(SIMStateType.Ready));
				card.WaitFor("NetworkStateChanged UMTS 10602 ");
			}
		}

		[Fact]
		public void PINLockTurnsOnAndOffAndThePINChangesOnlyWithTheOldOne()
		{
			using (Card card = new Card())
			{
				card.Plugin.OpenDevice();
				// Turning the lock on makes PINRequired report true.
				Assert.True(card.Plugin.EnableCredentials(true, "1234"));
				Assert.True(card.Plugin.SIMStatus.getStatus(SIMStateType.PINRequired));
				// Each wrong code spends one of the SIM's three tries and each right one restores
				// them, so these two failures, each followed by a success, never block the SIM.
				Assert.False(card.Plugin.ChangeCredentials("9999", "4321"));
				Assert.True(card.Plugin.ChangeCredentials("1234", "4321"));
				// After the change the old PIN no longer turns the lock off, but the new one does.
				Assert.False(card.Plugin.EnableCredentials(false, "1234"));
				Assert.True(card.Plugin.EnableCredentials(false, "4321"));
				Assert.False(card.Plugin.SIMStatus.getStatus(SIMStateType.PINRequired));
			}
		}
	}
}
