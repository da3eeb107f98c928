/*
 * Checks how ATBasedModem reads the answers of a StandIn on its port: raw Write results and
 * timeouts, signal and registration codes, SIM lock states, and stored messages. Each test opens a
 * new StandIn, sometimes with extra settings such as pinlock=on, and opens the modem on its port.
 * The using blocks close the modem before the StandIn.
 */
using System;
using System.Linq;
using ATCommands;
using ClientInterfaces;
using Xunit;

namespace FusionTests
{
	public class ATTests
	{
		static ATBasedModem Open(StandIn standIn)
		{
			ATBasedModem modem = new ATBasedModem();
			modem.Open(@"\\.\" + standIn.Port);
			return modem;
		}

		[Fact]
		public void WriteGivesTheLinesAfterTheEchoOrTheFinalCodeOrNothing()
		{
			using (StandIn standIn = new StandIn())
			using (ATBasedModem modem = Open(standIn))
			{
				Assert.Equal("OK", modem.Write("AT"));
				// A zero timeout gives up before the answer arrives, so Write returns an empty
				// string.
				Assert.Equal("", modem.Write("AT+CGMI", 0));
				// The late answer to the command that timed out is not taken for the next one's.
				Assert.Equal("+CSQ: 20,99", modem.Write("AT+CSQ"));
				// Index 11 lies past the phonebook. AT+CPBR=1,10 below succeeds, so the phonebook
				// has exactly ten slots. Without extended errors the refusal is a bare ERROR; with
				// them it carries code 21.
				Assert.Equal("ERROR", modem.Write("AT+CPBW=11,\"1\",129,\"x\""));
				modem.ExtendedError = true;
				Assert.Equal("+CME ERROR: 21", modem.Write("AT+CPBW=11,\"1\",129,\"x\""));
				Assert.Equal("ERROR", modem.Write("AT+NONSENSE"));
				// An empty index takes the first free slot, so Ann goes into slot 1 and Bob into
				// slot 2. The read lists only filled slots, one per line.
				modem.Write("AT+CPBW=,\"+15550111\",145,\"Ann\"");
				modem.Write("AT+CPBW=,\"5550112\",129,\"Bob\"");
				Assert.Equal("+CPBR: 1,\"+15550111\",145,\"Ann\"\r\n+CPBR: 2,\"5550112\",129,\"Bob\"", modem.Write("AT+CPBR=1,10"));
				// WriteEntry turns the same out-of-range refusal into an exception.
				Assert.Throws<Exception>(() => modem.WriteEntry(new PhonebookInterfaces.PhonebookEntry { Index = 11, Number = "1" }));
				modem.IsPDU = false;
				// The prompt for the text is not a final result code: Write times out.
				Assert.Equal("", modem.Write("AT+CMGS=\"+15550177\",145", 500));
			}
		}

		[Fact]
		public void SignalAndRegistrationFollowTheirCodes()
		{
			using (StandIn standIn = new StandIn())
			using (ATBasedModem modem = Open(standIn))
			{
				SignalStrengthType[] expected = { SignalStrengthType.lessThanMinus113dBm, SignalStrengthType.minus111dBm, SignalStrengthType.minus109ToMinus53dBm,
					SignalStrengthType.minus109ToMinus53dBm, SignalStrengthType.moreThan51dBm, SignalStrengthType.lessThanMinus113dBm };
				// Codes 2 and 30 both fall in the middle band and 31 is the top one. 99, which
				// means unknown, reads as the weakest band.
				string[] codes = { "0", "1", "2", "30", "31", "99" };
				for (int i = 0; i < codes.Length; i++)
				{
					standIn.Change("csq=" + codes[i]);
					Assert.Equal(expected[i], modem.Rssi);
				}

				// Only 1 (home) and 5 (roaming) count as registered; 0, 2 and 3 all read as
				// denied.
				string[] states = { "0", "1", "2", "3", "5" };
				Assert.Equal(new[] { "denied", "available", "denied", "denied", "available" }, states.Select(stat =>
				{
					standIn.Change("creg=" + stat);
					return ((Network)modem.NetworkRegStatus(ATCommandType.Read, true)).State.ToString();
				}));
				standIn.Change("cgreg=5");
				Assert.Equal(NetworkStateType.available, ((Network)modem.GPRSRegStatus(ATCommandType.Read, true)).State);
				// With the power off the same read turns denied, although cgreg is still 5.
				modem.Power = false;
				Assert.Equal(NetworkStateType.denied, ((Network)modem.GPRSRegStatus(ATCommandType.Read, true)).State);
			}
		}

		/// <summary>
		/// Lists every SIMStateType flag that the PIN read sets, joined by commas in enum order;
		/// the result is empty when no flag is set.
		/// </summary>
		static string States(ATBasedModem modem)
		{
			SIMStateTypes states = (SIMStateTypes)modem.Pin(ATCommandType.Read, null, null);
			return string.Join(",", Enum.GetValues(typeof(SIMStateType)).Cast<SIMStateType>().Where(states.getStatus));
		}

		[Fact]
		public void PINStatesFollowTheSIM()
		{
			using (StandIn standIn = new StandIn("pinlock=on"))
			using (ATBasedModem modem = Open(standIn))
			{
				Assert.Equal("SIMPresent,PINRequired", States(modem));
				// Each wrong PIN uses up one of three tries, 3 to 2 to 1 to 0, and the third
				// leaves the SIM needing its PUK.
				for (int i = 0; i < 3; i++)
					Assert.Equal("ERROR", modem.Pin(ATCommandType.Write, "0000", null));
				Assert.Equal("SIMPresent,PUKRequired,SIMBlocked", States(modem));
				// The PUK is accepted only together with a new PIN, here 4321, and it clears both
				// the PUK requirement and the block.
				Assert.Equal("OK", modem.Pin(ATCommandType.Write, "12345678", "4321"));
				Assert.Equal("SIMPresent", States(modem));
			}
			// With no SIM, not even SIMPresent is set.
			using (StandIn standIn = new StandIn("sim=absent"))
			using (ATBasedModem modem = Open(standIn))
				Assert.Equal("", States(modem));
		}

		[Fact]
		public void MessagesAreDecodedFromSevenBitAndUCS2()
		{
			// The first text uses only characters of the 7-bit default alphabet and the second
			// does not, so the first is stored packed and the second in UCS2. The sender 12345 has
			// an odd number of digits, so its address is padded.
			using (StandIn standIn = new StandIn("sms1=+15550123:Grüße @Ölß_§ 0123456789 ¿Ñ", "sms2=12345:Привет €"))
			using (ATBasedModem modem = Open(standIn))
			{
				Assert.Equal(new[] { "+15550123 Grüße @Ölß_§ 0123456789 ¿Ñ", "12345 Привет €" },
					modem.ReadAllSMS(true, true, true).Select(m => m.PhoneNo + " " + m.Message));
			}
		}
	}
}
