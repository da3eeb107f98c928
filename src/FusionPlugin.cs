/*
 * Drives an AT-command modem as a device plug-in, offering connection, network selection, radio
 * power, SIM credentials, SMS, phonebook and band selection through methods and events. OpenDevice
 * opens the port, reads SIM and PIN state, prepares the network and starts a polling thread.
 * CloseDevice stops that thread, tears down the dial-up link and modem, and resets state for a
 * later open. The thread polls registration, network type, signal and messages, and raises events
 * only when a value changes. Modem exchanges are serialised by locking the modem object, and
 * public operations set isCriticalActRunning so the thread skips its polls meanwhile.
 */
using System;
using System.Threading;
using System.Text.RegularExpressions;
using ATCommands;
using PhonebookInterfaces;
using BugsHandler;
using ClientInterfaces;

namespace CyreZo
{
	/// <summary>
	/// Fusion PC Card.
	/// </summary>
	public class FusionPlugin: DevicePlugin, IConnection, INetworkSelection, IRadio, ISIM, IWirelessNetworkState, INetworkState,
		ISwitchableNetwork, ISMS, IPhonebook, IBandSelection
	{
		#region Variables
		private BugsHandler.BugsHandler bugHandler;
		private ATBasedModem modem;
		/// <summary>
		/// Runs runFusionProcesses. It is created unstarted here and again in CloseDevice, and
		/// OpenDevice starts it only when a SIM is present.
		/// </summary>
		private Thread thrdFusion;
		/// <summary>
		/// The polling loop reads this on each pass and several times within a pass, and stopThread
		/// and startThread write it under a lock on this object. False makes the inner loop break
		/// out to the outer wait.
		/// </summary>
		private bool continueThread;
		/// <summary>
		/// Stays false until ConfigureSMS gets a service centre reply without an error marker, so
		/// each later SMS caller and the poller retry the set-up.
		/// </summary>
		private bool smsConfigured;
		/// <summary>
		/// CloseDevice sets this to end the outer polling loop, then closes it and leaves the field
		/// null until the next OpenDevice.
		/// </summary>
		private ManualResetEvent shutdownDevice;
		/// <summary>
		/// Either a Gen25Network or a Gen3Network. Its class decides which of the casts below
		/// succeed, and its TypeOfNetwork is sent with every event.
		/// </summary>
		private Network curNetwork;
		/// <summary>
		/// Only a successful SelectNetwork changes this, setting it to Manual; the ModeOfSelection
		/// setter leaves it as it is.
		/// </summary>
		private NetworkSelectionMode curNetSelMode;
		/// <summary>
		/// Holds the SIM present, PIN, PUK, ready and blocked flags. During OpenDevice it is
		/// replaced wholesale by the modem's PIN read, and the credential methods update it.
		/// </summary>
		private SIMStateTypes simState;
		private SMSSettings smsConfig;
		private string phoneBook;
		/// <summary>
		/// Phonebook size cached by the first GetMemorySettings call; GetEntries uses it as the
		/// number of locations to read.
		/// </summary>
		private PhonebookMemory pbookSummary;
		/// <summary>
		/// True from a connected state change until any other state change. CloseDevice uses it to
		/// dispose the link and to report a disconnect.
		/// </summary>
		private bool connected;
		/// <summary>
		/// The identity strings are read from the modem once and then kept while they are
		/// non-empty.
		/// </summary>
		private string strManufacturer;
		private string strModelId;
		private string strRevId;
		private string strSerialNo;
		/// <summary>
		/// Band list built on the first SupportedBands read; ActiveBand and SelectBand work on this
		/// cached list.
		/// </summary>
		private BandsCollection bands;
		private CyreZo.RASConnection rasCon;
		private CurrentConnectionInfo curConInfo;
		/// <summary>
		/// Gates the polling loop: while it is false the inner loop breaks out at its first
		/// registration check. It is set true once network set-up runs in OpenDevice or credentials
		/// are accepted.
		/// </summary>
		private bool isPinorPukSet;
		/// <summary>
		/// Scratch values for the operation-mode reply and its comma-separated fields in
		/// initializeForNetwork.
		/// </summary>
		private string operationMode;
		private string []mode;
		/// <summary>
		/// Holds the network-type reply only while setCurrentNetwork or initializeForNetwork runs.
		/// </summary>
		private string networkType;
		/// <summary>
		/// Makes a second OpenDevice return at once; CloseDevice clears it.
		/// </summary>
		private bool openCalled;
		private bool isSimReady;
		#endregion

		#region Constructor
		/// <summary>
		/// Creates the plug-in for the device.
		/// </summary>
		/// <param name="device">Device.</param>
		public FusionPlugin(HardwareDevice device) : base(device)
		{
			bugHandler = new BugsHandler.BugsHandler();
			// Only the thread is created here. The shutdown event it waits on is made in
			// OpenDevice before the thread is started.
			thrdFusion = new Thread(new ThreadStart(runFusionProcesses));
			simState = new SIMStateTypes();
			smsConfig = new SMSSettings();
			curConInfo = new CurrentConnectionInfo();
			rasCon = new CyreZo.RASConnection();
		}
		#endregion

		#region Thread Methods
		/// <summary>
		/// Run the fusion processes.
		/// </summary>
		private void runFusionProcesses()
		{
			// The outer loop waits five seconds on the shutdown event between runs of the inner
			// loop and ends once CloseDevice sets that event. Each run of the inner loop starts
			// with its counter, signal and reported states reset, so after an inner break the next
			// run rediscovers the network and raises its events again.
			try
			{
				while (!shutdownDevice.WaitOne(5000, false))
				{
					// Pass counter. Registration and signal checks run on passes 1, 2, 5, 10, 15
					// and so on (i below 3 or a multiple of 5), and SMS polling runs on passes 4,
					// 8, 12 and so on.
					int i = 0;
					SignalStrengthType curSS, newSS;
					// Reported signal starts at the lowest level on each run, so the first read
					// above it raises an event.
					curSS = newSS = SignalStrengthType.lessThanMinus113dBm;
					string providerName = "";
					SMSInfo[] messages;
					// curState[0] receives the GSM registration read and curState[2] the GPRS
					// read.
					NetworkStateType []curState = new NetworkStateType[]{NetworkStateType.notRegistered, NetworkStateType.notRegistered, NetworkStateType.notRegistered};
					// reportedState holds the last state already reported to listeners: [0] UMTS, [1]
					// GPRS, [2] overall GSM registration. Events fire only when a fresh read
					// differs from this array, so a steady network raises no repeated events.
					NetworkStateType []reportedState = new NetworkStateType[]{NetworkStateType.notRegistered, NetworkStateType.notRegistered, NetworkStateType.notRegistered};
					// Only umtsState[0] is used, to hold the UMTS read.
					NetworkStateType []umtsState = new NetworkStateType[]{NetworkStateType.notRegistered, NetworkStateType.notRegistered, NetworkStateType.notRegistered};

					// A pass ends with a two-second sleep after half-second pauses inside it, so a
					// registered pass takes about 3.5 seconds and an unregistered one about 3.
					while (this.continueThread == true)
					{
						i++;
						if (this.continueThread == false)
						{
							break;
						}

						// Polling needs the device ready and the radio enabled. A ready device
						// with the radio off takes the branch below, which only resets local
						// state.
						if (isReady == true && enabled == true)
						{
							try
							{
								// Registration is read only on the counter passes listed above and
								// only while no public operation has flagged itself as running.
								if (i < 3 || i%5 == 0)
									if (isCriticalActRunning == false)
									{
										// While the SIM still waits for a PIN or PUK the inner
										// loop ends here. The outer loop tries again after its
										// five-second wait, until EnterCredentials opens the gate.
										if (isPinorPukSet == false)
											break;
										// getNetRegState returns denied when the modem lock is not
										// obtained within five seconds, so a busy modem looks like
										// lost registration.
										curState[0] = getNetRegState();

										bugHandler.Log(BugsHandler.LogInfoLevel.DEBUGGING, "Get the Network Status: " + curState[0].ToString(), "CyreZo");

										if (curState[0] == NetworkStateType.available)
										{
											// The UMTS and GPRS checks run only when GSM was last
											// seen as not registered or denied. Once reportedState[2]
											// is set to available below, later passes skip this
											// block until registration is lost again.
											if (reportedState[2] == NetworkStateType.notRegistered ||
												reportedState[2] == NetworkStateType.denied)
											{
												bugHandler.Log(BugsHandler.LogInfoLevel.ERROR, "Checking for UMTS Network.", "CyreZo");
												// Reads UMTS presence and the operator name
												// together. The name stays empty unless the operator
												// reply is a Gen3Network.
												umtsState[0] = getUMTSRegState();
												providerName = getNetworkProvider();
												bugHandler.Log(BugsHandler.LogInfoLevel.DEBUGGING, "Current Umts network name: " + providerName, "CyreZo");
												reportedState[2] = curState[0];

												//handle WCDMA
												if (umtsState[0] == NetworkStateType.available)
												{
													if (reportedState[0] == NetworkStateType.notRegistered ||
														reportedState[0] == NetworkStateType.denied)
													{
														bugHandler.Log(BugsHandler.LogInfoLevel.ERROR, "UMTS Network found.", "CyreZo");
														reportedState[0] = umtsState[0];
														// setCurrentNetwork replaces curNetwork with a new
														// object of the class the modem now reports. The
														// fields below are filled on that new object, with
														// signal reset to the lowest level until the next
														// signal check.
														setCurrentNetwork();
														((Gen3Network)curNetwork).Name = providerName;
														((Gen3Network)curNetwork).MNC = "";
														((Gen3Network)curNetwork).MCC = "";
														curSS = ((Gen3Network)curNetwork).SignalStrength = SignalStrengthType.lessThanMinus113dBm;
														curNetwork.State = NetworkStateType.available;
														// The switch event goes out before the state event.
														// Both are raised asynchronously, and the short
														// pause gives the switch handlers time to start
														// first.
														onNetworkSwitched(NetworkType.UMTS, 10803, "Network Switched.");
														Thread.Sleep(250);
														onNetworkStateChanged(10602, "Network Available.", curNetwork.State);
													}
												}
												else
													if (umtsState[0] == NetworkStateType.denied && reportedState[0] == NetworkStateType.available)
												{
													// UMTS is lost after being reported. It is reported
													// unavailable only while curNetwork is still the 3G
													// object, and GPRS is then checked as a fallback.
													reportedState[0] = umtsState[0];
													if (curNetwork.GetType() == typeof(Gen3Network))
													{
														((Gen3Network)curNetwork).Name = "";
														((Gen3Network)curNetwork).MNC = "";
														((Gen3Network)curNetwork).MCC = "";
														curSS = ((Gen3Network)curNetwork).SignalStrength = SignalStrengthType.lessThanMinus113dBm;
														curNetwork.State = NetworkStateType.denied;
														onNetworkStateChanged(10603, "Network unavailable.", curNetwork.State);
													}

													// GPRS is read only on this fallback path, and
													// reportedState[2] is refreshed from this pass's GSM
													// read.
													curState[2] = getGPRSRegState();
													providerName = getNetworkProvider();
													reportedState[2] = curState[0];

													//handle Umts down GPRS
													if (curState[2] == NetworkStateType.available)
													{
														// GPRS becomes the current network only on its first
														// available read after being not registered or
														// denied.
														if (reportedState[1] == NetworkStateType.notRegistered ||
															reportedState[1] == NetworkStateType.denied)
														{
															bugHandler.Log(BugsHandler.LogInfoLevel.ERROR, "No UMTS network, checking for GPRS and setting credentials.", "CyreZo");
															reportedState[1] = curState[2];
															setCurrentNetwork();
															((Gen25Network)curNetwork).Name = providerName;
															((Gen25Network)curNetwork).MNC = "";
															((Gen25Network)curNetwork).MCC = "";
															curSS = ((Gen25Network)curNetwork).SignalStrength = SignalStrengthType.lessThanMinus113dBm;
															curNetwork.State = NetworkStateType.available;
															onNetworkSwitched(NetworkType.GPRS, 10803, "Network Switched.");
															Thread.Sleep(250);
															onNetworkStateChanged(10602, "Network available.", curNetwork.State);
														}
													}
													else
														if (curState[2] == NetworkStateType.denied && reportedState[1] ==  NetworkStateType.available)
													{
														// Reported GPRS goes from available to denied. The
														// event fires only while curNetwork is still the
														// 2.5G object.
														reportedState[1] = curState[2];
														if (curNetwork.GetType() == typeof(Gen25Network))
														{
															((Gen25Network)curNetwork).Name = "";
															((Gen25Network)curNetwork).MNC = "";
															((Gen25Network)curNetwork).MCC = "";
															curSS = ((Gen25Network)curNetwork).SignalStrength = SignalStrengthType.lessThanMinus113dBm;
															curNetwork.State = NetworkStateType.denied;
															onNetworkStateChanged(10603, "Network unavailable.", curNetwork.State);
														}
													}
													else if (curState[2] == NetworkStateType.denied &&
														(reportedState[1] == NetworkStateType.denied || reportedState[1] == NetworkStateType.notRegistered))
													{
														// A denied GPRS read that follows denied or not
														// registered is recorded too, and unavailable is
														// raised again when curNetwork is the 2.5G object.
														reportedState[1] = curState[2];
														if (curNetwork.GetType() == typeof(Gen25Network))
														{
															((Gen25Network)curNetwork).Name = "";
															((Gen25Network)curNetwork).MNC = "";
															((Gen25Network)curNetwork).MCC = "";
															curSS = ((Gen25Network)curNetwork).SignalStrength = SignalStrengthType.lessThanMinus113dBm;
															curNetwork.State = NetworkStateType.denied;
															onNetworkStateChanged(10603, "Network unavailable.", curNetwork.State);
														}
													}
												}
												else if (umtsState[0] == NetworkStateType.denied)
												{
													//set current to GPRS
													if (reportedState[0] == NetworkStateType.denied ||
														reportedState[0] == NetworkStateType.notRegistered)
													{
														// UMTS read as denied while it was last denied or
														// not registered: mark it denied, report unavailable
														// when curNetwork is the 3G object, then check GPRS
														// the same way as the branch above.
														reportedState[0] = umtsState[0];
														if (curNetwork.GetType() == typeof(Gen3Network))
														{
															((Gen3Network)curNetwork).Name = "";
															((Gen3Network)curNetwork).MNC = "";
															((Gen3Network)curNetwork).MCC = "";
															curSS = ((Gen3Network)curNetwork).SignalStrength = SignalStrengthType.lessThanMinus113dBm;
															curNetwork.State = NetworkStateType.denied;
															onNetworkStateChanged(10603, "Network unavailable.", curNetwork.State);
														}

														curState[2] = getGPRSRegState();
														providerName = getNetworkProvider();
														reportedState[2] = curState[0];

														//handle Umts down GPRS
														if (curState[2] == NetworkStateType.available)
														{
															if (reportedState[1] == NetworkStateType.notRegistered ||
																reportedState[1] == NetworkStateType.denied)
															{
																bugHandler.Log(BugsHandler.LogInfoLevel.ERROR, "No UMTS network, checking for GPRS and setting credentials.", "CyreZo");
																reportedState[1] = curState[2];
																setCurrentNetwork();
																((Gen25Network)curNetwork).Name = providerName;
																((Gen25Network)curNetwork).MNC = "";
																((Gen25Network)curNetwork).MCC = "";
																curSS = ((Gen25Network)curNetwork).SignalStrength = SignalStrengthType.lessThanMinus113dBm;
																curNetwork.State = NetworkStateType.available;
																onNetworkSwitched(NetworkType.GPRS, 10803, "Network Switched.");
																Thread.Sleep(250);
																onNetworkStateChanged(10602, "Network available.", curNetwork.State);
															}
														}
														else
															if (curState[2] == NetworkStateType.denied && reportedState[1] ==  NetworkStateType.available)
														{
															reportedState[1] = curState[2];
															if (curNetwork.GetType() == typeof(Gen25Network))
															{
																((Gen25Network)curNetwork).Name = "";
																((Gen25Network)curNetwork).MNC = "";
																((Gen25Network)curNetwork).MCC = "";
																curSS = ((Gen25Network)curNetwork).SignalStrength = SignalStrengthType.lessThanMinus113dBm;
																curNetwork.State = NetworkStateType.denied;
																onNetworkStateChanged(10603, "Network unavailable.", curNetwork.State);
															}
														}
														else if (curState[2] == NetworkStateType.denied &&
															(reportedState[1] == NetworkStateType.denied || reportedState[1] == NetworkStateType.notRegistered))
														{
															reportedState[1] = curState[2];

															if (curNetwork.GetType() == typeof(Gen25Network))
															{
																((Gen25Network)curNetwork).Name = "";
																((Gen25Network)curNetwork).MNC = "";
																((Gen25Network)curNetwork).MCC = "";
																curSS = ((Gen25Network)curNetwork).SignalStrength = SignalStrengthType.lessThanMinus113dBm;
																curNetwork.State = NetworkStateType.denied;
																onNetworkStateChanged(10603, "Network unavailable.", curNetwork.State);
															}

														}
													}
												}
											}
										}
										else
											if (curState[0] == NetworkStateType.denied && reportedState[2] == NetworkStateType.available)
										{
											// GSM registration is lost after being reported. All
											// three reported states become denied, so the next
											// available read runs UMTS and GPRS detection again,
											// and one unavailable event is raised for whichever
											// network object is current.
											reportedState[2] = curState[0];

											reportedState[0] = NetworkStateType.denied;
											reportedState[1] = NetworkStateType.denied;

											if (curNetwork.GetType() == typeof(Gen3Network))
											{
												((Gen3Network)curNetwork).Name = "";
												((Gen3Network)curNetwork).MNC = "";
												((Gen3Network)curNetwork).MCC = "";
												curSS = ((Gen3Network)curNetwork).SignalStrength = SignalStrengthType.lessThanMinus113dBm;
												curNetwork.State = NetworkStateType.denied;
												onNetworkStateChanged(10603, "Network unavailable.", curNetwork.State);
											}
											else if (curNetwork.GetType() == typeof(Gen25Network))
											{
												((Gen25Network)curNetwork).Name = "";
												((Gen25Network)curNetwork).MNC = "";
												((Gen25Network)curNetwork).MCC = "";
												curSS = ((Gen25Network)curNetwork).SignalStrength = SignalStrengthType.lessThanMinus113dBm;
												curNetwork.State = NetworkStateType.denied;
												onNetworkStateChanged(10603, "Network unavailable.", curNetwork.State);
											}
										}
									}
								//CHeck for Signal.
								bugHandler.Log(BugsHandler.LogInfoLevel.DEBUGGING, "Check for Signal when Network state is :" + reportedState[2].ToString(), "CyreZo");
								// Signal is checked only while GSM is reported available.
								if (reportedState[2] == NetworkStateType.available)
								{
									if (this.continueThread == false)
									{
										break;
									}

									Thread.Sleep(500);

									//check signal
									if (i < 3 || i%5 == 0)
										if (isCriticalActRunning == false)
										{
											// getRssi falls back to the lowest level when the lock
											// times out. That counts as a change, and raises an
											// event, when the previous value was higher.
											newSS = getRssi();
											bugHandler.Log(BugsHandler.LogInfoLevel.DEBUGGING, "Signal Strength Type : " + newSS.ToString(), "CyreZo");
											if (curSS != newSS)
											{
												curSS = newSS;
												// getNetworkType asks the modem again to choose the
												// class to cast to. A reply other than "0" or "2"
												// leaves the stored strength unchanged, but the
												// event is still raised.
												if (getNetworkType() == "2")
													((Gen3Network)curNetwork).SignalStrength = curSS;
												else if (getNetworkType() == "0")
													((Gen25Network)curNetwork).SignalStrength = curSS;
												onSignalStrengthChanged(curSS);
											}
										}
								}

								//check for esms
								if (this.continueThread == false)
								{
									break;
								}
								Thread.Sleep(500);
								// Messages are read every fourth pass while GSM is available and
								// no public operation runs. A failed SMS set-up is retried here
								// first.
								if (i%4 == 0 && reportedState[2] == NetworkStateType.available && isCriticalActRunning == false)
								{
									messages = null;

									if (smsConfigured == false)
									{
										ConfigureSMS();
									}

									// The checks are repeated because ConfigureSMS sets and clears
									// the running flag itself and may leave SMS unconfigured. A
									// null or empty read raises no event.
									if (isCriticalActRunning == false)
										if (smsConfigured == true)
											if (simState.getStatus(SIMStateType.SIMPresent) == true)
												if (this.continueThread == true)
												{
													messages = ReadAllSMS(SMSFlag.All);
													if (messages != null)
														if (messages.Length > 0)
															onSMSArrived(messages);
												}
								}

								if (this.continueThread == false)
								{
									break;
								}

								Thread.Sleep(500);
							}
							catch(Exception ex)
							{
								// Errors in one pass are logged, and the loop continues with the
								// next pass after the two-second sleep.
								bugHandler.Log(ex, "CyreZo");
							}
						}
						else if (isReady == true && enabled == false)
						{
							// With the radio off, reported available states become denied without
							// raising events, and signal and provider are reset. Turning the radio
							// back on therefore makes the next check rediscover the network and
							// raise its events again.
							if (reportedState[2] == NetworkStateType.available) reportedState[2] = NetworkStateType.denied;
							if (reportedState[0] == NetworkStateType.available) reportedState[0] = NetworkStateType.denied;
							if (reportedState[1] == NetworkStateType.available) reportedState[1] = NetworkStateType.denied;
							if (curSS != SignalStrengthType.lessThanMinus113dBm)
							{
								curSS = SignalStrengthType.lessThanMinus113dBm;
							}
							providerName = "";
						}

						Thread.Sleep(2000);
					}
				}
			}
			catch(Exception ex)
			{
				// An exception that escapes the inner try, including one from the wait itself,
				// ends the thread after being logged.
				bugHandler.Log(ex, "CyreZo");
			}
		}
		/// <summary>
		/// Stops the thread.
		/// </summary>
		private void stopThread()
		{
			try
			{
				// The flag is changed under the object's monitor; the loop reads it directly on
				// each check.
				Monitor.Enter(this);
				continueThread = false;
			}
			catch(Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
			finally
			{
				Monitor.Exit(this);
			}
		}
		/// <summary>
		/// Starts the thread.
		/// </summary>
		private void startThread()
		{
			try
			{
				// Called before the thread starts, so the inner loop runs from its first pass.
				Monitor.Enter(this);
				continueThread = true;
			}
			catch(Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
			finally
			{
				Monitor.Exit(this);
			}
		}
		#endregion

		#region Thread-Invoked Methods
		/// <summary>
		/// On device initialized.
		/// </summary>
		/// <param name="code">Code.</param>
		/// <param name="message">Message.</param>
		private void onDeviceInitialized(int code, string message)
		{
			try
			{
				// Handlers run synchronously on the caller's thread, one at a time from the
				// invocation list. An exception from one handler is logged, and the remaining
				// handlers are skipped.
				if (DeviceInitialized != null)
					foreach (StateChangedDelegate del in DeviceInitialized.GetInvocationList())
						del(curNetwork.TypeOfNetwork, code, message);
				return;
			}
			catch (Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
		}

		
		/// <summary>
		/// On network switched.
		/// </summary>
		/// <param name="code">Code.</param>
		/// <param name="message">Message.</param>
		/// <param name="networkType">NetworkType.</param>
		private void onNetworkSwitched(NetworkType networkType, int code, string message)
		{
			try
			{
				// Each handler is started with BeginInvoke, so this returns before the handlers
				// finish and their exceptions are not seen here.
				if(NetworkSwitched != null)
					foreach(StateChangedDelegate del in NetworkSwitched.GetInvocationList())
						del.BeginInvoke(networkType, code, message, null, null);
				return;
			}
			catch(Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
		}		
		/// <summary>
		/// On network state changed.
		/// </summary>
		/// <param name="code">Code.</param>
		/// <param name="message">Message.</param>
		/// <param name="newState">NetworkStateType.</param>
		private void onNetworkStateChanged(int code, string message, NetworkStateType newState)
		{
			bugHandler.Log(BugsHandler.LogInfoLevel.DEBUGGING, "Current network state: " + newState.ToString(), "CyreZo");
			try
			{
				// The network type sent with the event is read from curNetwork at the time of the
				// call, independently of newState.
				if(NetworkStateChanged != null)
					foreach(NetworkStateChangedDelegate del in NetworkStateChanged.GetInvocationList())
						del.BeginInvoke(curNetwork.TypeOfNetwork, code, message, newState, null, null);
				return;
			}
			catch(Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
		}		
		/// <summary>
		/// On signal strength changed.
		/// </summary>
		/// <param name="enNewRssi">EnNewRssi.</param>
		private void onSignalStrengthChanged(SignalStrengthType enNewRssi)
		{
			try
			{
				// Asynchronous like the other network events; the type comes from curNetwork.
				if(SignalStrengthChanged != null)
					foreach(SignalStrengthDelegate del in SignalStrengthChanged.GetInvocationList())
						del.BeginInvoke(curNetwork.TypeOfNetwork, enNewRssi, null, null);
				return;
			}
			catch(Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
		}
		/// <summary>
		/// On traffic occurred.
		/// </summary>
		/// <param name="sentbytes">Sentbytes.</param>
		/// <param name="recdbytes">Recdbytes.</param>
		private void onRASTrafficOccurred(NetworkType networkType, int sentbytes, int recdbytes)
		{
			try
			{
				if (curConInfo.IPAddress.Length == 0 || curConInfo.IPAddress == "0.0.0.0")
					rasCon.GetConnectionInfo(ref curConInfo.IPAddress);

				if(TrafficOccurred != null)
					foreach(TrafficOccurredDelegate del in TrafficOccurred.GetInvocationList())
						del.BeginInvoke(curNetwork.TypeOfNetwork, sentbytes, recdbytes,  null, null);
				return;
			}
			catch(Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
		}		
		/// <summary>
		/// On sim security event occurred.
		/// </summary>
		/// <param name="code">Code.</param>
		/// <param name="message">null.</param>
		private void onSIMSecurityEventOccurred(int code, string message)
		{
			try
			{
				// Invoked synchronously, like the device-initialised event, so a SIM lock report
				// reaches listeners before OpenDevice continues.
				if(SIMSecurityEventOccurred != null)
					foreach(StateChangedDelegate del in SIMSecurityEventOccurred.GetInvocationList())
						del(curNetwork.TypeOfNetwork, code, message);
				return;
			}
			catch(Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
		}
		/// <summary>
		/// On message arrived asynchonously.
		/// </summary>
		/// <param name="messages">SMSInfo[] messages.</param>
		private void onSMSArrived(SMSInfo[] messages)
		{
			try
			{
				// The same message array is passed asynchronously to every handler.
				if(SMSArrived != null)
					foreach(SMSArrivedDelegate del in SMSArrived.GetInvocationList())
						del.BeginInvoke(curNetwork.TypeOfNetwork, messages,null,null);
				return;
			}
			catch(Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
		}
		/// <summary>
		/// On connection state changed.
		/// </summary>
		/// <param name="code">Code.</param>
		/// <param name="message">Message.</param>
		private void onConnectionStateChanged(int code, string message)
		{
			try
			{
				// Code 10202 marks the link up and fetches its IP address, and 10207 marks it down
				// and clears the address. Any other code also clears the profile name and the
				// profile.
				switch (code)
				{
					case 10202:
						connected = true;
						if (rasCon != null)
							rasCon.GetConnectionInfo(ref curConInfo.IPAddress);
						break;
					case 10207:
						connected = false;
						curConInfo.IPAddress = "";
						break;
					default:
						connected = false;
						curConInfo.IPAddress = "";
						profileName = "";
						zmProfile = null;
						break;
				}

				// Handlers run synchronously after the fields change, so they see the updated
				// connected flag and address.
				if(ConnectionStateChanged != null)
					foreach(StateChangedDelegate del in ConnectionStateChanged.GetInvocationList())
						del(curNetwork.TypeOfNetwork, code, message);
				return;
			}
			catch(Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
		}
		/// <summary>
		/// Sets the type of the current network.
		/// </summary>
		private void setCurrentNetwork()
		{
			try
			{
				// Registration reporting is written first, under the modem lock when it can be
				// taken within five seconds. Otherwise that step is skipped and the type query
				// still runs.
				if (Monitor.TryEnter(modem, 5000))
				{
					modem.NetworkRegStatus(ATCommandType.Write, true);
					modem.GPRSRegStatus(ATCommandType.Write, true);
					Monitor.Exit(modem);
				}
			
				// A reply of "0" makes a new GPRS object and "2" a new UMTS object, each starting
				// as not registered. Any other reply keeps the existing curNetwork and its state.
				networkType = getNetworkType();
				if (networkType == "0") //GPRS
				{
					curNetwork = new Gen25Network();
					curNetwork.State = NetworkStateType.notRegistered;
					curNetwork.TypeOfNetwork = NetworkType.GPRS;
					curNetwork.VolumeUnit = "Bytes";
				}
				else if (networkType == "2") //UMTS
				{
					curNetwork = new Gen3Network();
					curNetwork.State = NetworkStateType.notRegistered;
					curNetwork.TypeOfNetwork = NetworkType.UMTS;
					curNetwork.VolumeUnit = "Bytes";
				}

				bugHandler.Log(BugsHandler.LogInfoLevel.ERROR, "Current network type: " + curNetwork.TypeOfNetwork.ToString(), "CyreZo");
				// Cleared so that the field holds a value only during the call.
				networkType = "";
			}
			catch (Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
		}

		/// <summary>
		/// Initializes for network.
		/// </summary>
		private void initializeForNetwork()
		{
			try
			{
				// Unlike the other helpers, this waits without a time limit for the modem lock and
				// holds it for the whole sequence. The nested helpers re-enter the same monitor on
				// this thread.
				Monitor.Enter(modem);

				// The mode is written and then read back, and a reply whose first field is not "3"
				// makes the write happen once more. Example: a read reply _OPSYS:3,2 followed by
				// OK is stripped to "3,2OK", mode[0] is "3" and no rewrite happens, and the OK
				// check below passes on that same string.
				operationMode = modem.Write("AT_OPSYS=3,2", 3000);

				operationMode = modem.Write("AT_OPSYS?", 3000);

				if (operationMode.IndexOf("_OPSYS") >= 0)
				{
					operationMode = operationMode.Replace("AT_OPSYS?","");
					operationMode = operationMode.Replace("\n", "");
					operationMode = operationMode.Replace("_OPSYS:","");
					operationMode = operationMode.Replace("\r", "");
					mode = System.Text.RegularExpressions.Regex.Split(operationMode, ",");

					if (mode[0] != "3")
						operationMode = modem.Write("AT_OPSYS=3,2", 3000);
				}

				if (operationMode.IndexOf("OK") >= 0)
					bugHandler.Log(BugsHandler.LogInfoLevel.DEBUGGING, "Operation Mode set to 3,2 (Fusion : UMTS)", "CyreZo");

				bugHandler.Log(BugsHandler.LogInfoLevel.DEBUGGING, "Check GSM Status", "CyreZo");
				try
				{
					// Each set-up step logs its own error, so the later steps still run.
					modem.NetworkRegStatus(ATCommandType.Write, true);
					Thread.Sleep(500);
				}
				catch(Exception ex)
				{
					bugHandler.Log(ex, "CyreZo");
				}

				// For "0", GPRS registration reporting is enabled, followed by a two-second wait
				// and an attach. For "1" only the attach runs, and other replies skip both.
				networkType = getNetworkType();
			
				if (networkType == "0") //GPRS
				{
					try
					{
						modem.GPRSRegStatus(ATCommandType.Write, true);
						Thread.Sleep(2000);
					}
					catch(Exception ex)
					{
						bugHandler.Log(ex, "CyreZo");
					}
					try
					{
						modem.AttachGPRS(ATCommandType.Write, true);
					}
					catch(Exception ex)
					{
						bugHandler.Log(ex, "CyreZo");
					}
				}
				else if(networkType == "1") //GPRS
				{
					try
					{
						modem.AttachGPRS(ATCommandType.Write, true);

					}
					catch(Exception ex)
					{
						bugHandler.Log(ex, "CyreZo");
					}
				}
			}
			catch (Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
			finally
			{
				Monitor.Exit(modem);
			}
		}		
		/// <summary>
		/// Gets the network type.
		/// </summary>
		/// <returns>The network type.</returns>
		private string getNetworkType()
		{
			// Returns the trimmed fourth comma field when the stripped +COPS? reply has exactly
			// four fields, otherwise the stripped reply itself. The result is empty when the lock
			// is not obtained or no "+COPS:" appears. Example: +COPS: 0,0,"Net",2 splits into four
			// fields and gives "2".
			string[] networkArr = null;
			string str = "";

			bool gotLock = false;
			try
			{
				try
				{
					if (Monitor.TryEnter(modem, 5000) == true)
					{
						gotLock = true;
						str = modem.Write("AT+COPS?", 3000);
						if ( str.IndexOf("+COPS:") >= 0)
						{
							str = str.Replace("\n", "");
							str = str.Replace("\r", "");
							str = str.Replace("+COPS:", "");
						
							networkArr = System.Text.RegularExpressions.Regex.Split(str, ",");

							if (networkArr != null)
								if (networkArr.Length == 4)
									str = networkArr[3].Trim();
						}
					}
				}
				catch(Exception ex)
				{
					bugHandler.Log(ex, "CyreZo");
				}
				finally
				{
					if (gotLock == true)
						Monitor.Exit(modem);
				}
			}
			catch (Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
			bugHandler.Log(BugsHandler.LogInfoLevel.DEBUGGING, "Network Provider : " + str, "CyreZo");
			return str;
		}
		/// <summary>
		/// Gets the network reg state.
		/// </summary>
		/// <returns>The network reg state.</returns>
		private NetworkStateType getNetRegState()
		{
			object objInd = null;
			// Defaults to denied, which is returned when the lock times out, the read fails or the
			// result is not a Gen3Network.
			NetworkStateType curState = NetworkStateType.denied;
			bool gotLock = false;
			try
			{
				try
				{
					if (Monitor.TryEnter(modem, 5000) == true)
					{
						gotLock = true;
						objInd = modem.NetworkRegStatus(ATCommandType.Read, true);
					}
				}
				catch(Exception ex)
				{
					bugHandler.Log(ex, "CyreZo");
				}
				finally
				{
					if (gotLock == true)
						Monitor.Exit(modem);
				}
				if (objInd != null)
					if (objInd is Gen3Network)
						curState = ((Gen3Network)objInd).State;
			}
			catch (Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}

			return curState;
		}
		/// <summary>
		/// Gets the GPRS reg state.
		/// </summary>
		/// <returns>The GPRS reg state.</returns>
		private NetworkStateType getGPRSRegState()
		{
			object objInd = null;
			// Same pattern as getNetRegState, reading the GPRS registration instead.
			NetworkStateType curState = NetworkStateType.denied;
			bool gotLock = false;
			try
			{
				try
				{
					if (Monitor.TryEnter(modem, 5000) == true)
					{
						gotLock = true;
						objInd = modem.GPRSRegStatus(ATCommandType.Read, true);
					}
				}
				catch(Exception ex)
				{
					bugHandler.Log(ex, "CyreZo");
				}
				finally
				{
					if (gotLock == true)
						Monitor.Exit(modem);
				}
				if (objInd != null)
					if (objInd is Gen3Network)
						curState = ((Gen3Network)objInd).State;
			}
			catch (Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}

			return curState;
		}
		/// <summary>
		/// Gets the umts reg state (WCDMA/UMTS).
		/// </summary>
		/// <returns>The umts reg state.</returns>
		private NetworkStateType getUMTSRegState()
		{
			NetworkStateType curState = NetworkStateType.denied;
			bool gotLock = false;
			try
			{
				try
				{
					// Takes the modem lock and then calls getNetworkType, which re-enters the same
					// monitor on this thread. Only a type of "2" counts as available.
					if ( Monitor.TryEnter(modem, 5000) == true)
					{
						gotLock = true;
						if (getNetworkType() == "2")
							curState = NetworkStateType.available;
						else
							curState = NetworkStateType.denied;
					}
				}
				catch (Exception ex)
				{
					bugHandler.Log(ex, "CyreZo");
					curState = NetworkStateType.denied;
				}
				finally
				{
					if (gotLock == true)
						Monitor.Exit(modem);
				}
			}
			catch (Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}

			return curState;
		}

		/// <summary>
		/// Gets the network provider.
		/// </summary>
		/// <returns>The network provider.</returns>
		private string getNetworkProvider()
		{
			object objInd = null;
			// Stays empty unless the operator read returns a Gen3Network, whose Name is used.
			string provider = "";
			bool gotLock = false;
			try
			{
				try
				{
					if (Monitor.TryEnter(modem, 5000) == true)
					{
						gotLock = true;
						objInd = modem.NetworkOperator(ATCommandType.Read, "");
					}
				}
				catch(Exception ex)
				{
					bugHandler.Log(ex, "CyreZo");
				}
				finally
				{
					if (gotLock == true)
						Monitor.Exit(modem);
				}
				if (objInd != null)
					if (objInd is Gen3Network)
						provider = ((Gen3Network)objInd).Name;
			}
			catch (Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
			return provider;
		}
		/// <summary>
		/// Gets the rssi.
		/// </summary>
		/// <returns>The rssi.</returns>
		private SignalStrengthType getRssi()
		{
			// The lowest level is returned when the lock is not obtained within five seconds or
			// the read throws.
			SignalStrengthType ss = SignalStrengthType.lessThanMinus113dBm;
			bool gotLock = false;
			try
			{
				if (Monitor.TryEnter(modem, 5000) == true)
				{
					gotLock = true;
					ss = modem.Rssi;
				}
			}
			catch (Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
			finally
			{
				if (gotLock == true)
					Monitor.Exit(modem);
			}

			return ss;
		}
		/// <summary>
		/// Sets the PDP context.
		/// </summary>
		/// <param name="apn">Apn.</param>
		/// <param name="dataCompression">If set to <c>true</c> data compression.</param>
		/// <param name="headerCompression">If set to <c>true</c> header compression.</param>
		private void setPDPContext(string apn, bool dataCompression, bool headerCompression)
		{
			// The context is written only if the lock is obtained. A timeout or failure is logged
			// and not reported to Connect, which goes on to dial.
			bool gotLock = false;
			try
			{
				if ( Monitor.TryEnter(modem, 5000) == true)
				{
					gotLock = true;
					modem.PDPContext(ATCommandType.Write, apn, dataCompression, headerCompression);
				}
			}
			catch (Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
			finally
			{
				if (gotLock == true)
					Monitor.Exit(modem);
			}
		}
		#endregion

		#region IDevicePlugin Members
		/// <summary>
		/// Occurs when [device initialized].
		/// </summary>
		public override event StateChangedDelegate DeviceInitialized;
		/// <summary>
		/// Opens the device.
		/// </summary>
		/// <returns><c>true</c>, if device was opened, <c>false</c> otherwise.</returns>
		public override bool OpenDevice()
		{
			bool retValue, openDevice;
			retValue = openDevice = false;
			string imsi;
			object objValue;

			try
			{
				// The event outlives a failed open and is created again after each close.
				if (shutdownDevice == null)
					shutdownDevice = new ManualResetEvent(false);

				// A repeated call after a full open only marks the device ready and returns true,
				// without touching the modem; CloseDevice clears openCalled.
				if (openCalled == true)
				{
					bugHandler.Log(BugsHandler.LogInfoLevel.DEBUGGING, "Device Already Opened", "CyreZo");
					isReady = retValue = true;

					return true;
				}

				// isCriticalActRunning stays set for the whole open and is cleared in the finally
				// block whatever the outcome.
				lock(this)
				{
					isCriticalActRunning = true;
					openCalled = true;
					isSimReady = true;
				}

				// The full set-up runs only when the device is not yet ready; otherwise the call
				// just reports success.
				if (isReady == false)
				{
					// A denied GPRS placeholder gives events a network type before any detection
					// runs.
					curNetwork = new Gen25Network();
					curNetwork.VolumeUnit = "Bytes";
					curNetwork.TypeOfNetwork = NetworkType.GPRS;
					curNetwork.State = NetworkStateType.denied;

					modem = new ATBasedModem();
					// Attached on each full open, as CloseDevice detaches it.
					rasCon.TrafficOccurred += new TrafficOccurredDelegate(onRASTrafficOccurred);

					bugHandler.Log(BugsHandler.LogInfoLevel.DEBUGGING, "Port Used :=" + ((PCCardModem)device).Port, "CyreZo");
					// The device's port name is opened through the Windows device namespace
					// prefix.
					modem.Open(@"\\.\" + ((PCCardModem)device).Port);
					modem.Write("ATZ", 300);
					
					// enabled mirrors the radio power, which is switched on if the modem reports
					// it off.
					enabled = modem.Power;

					if(enabled == false)
						enabled = modem.Power = true;

					// An empty IMSI, or one containing SIM FAILURE or ERROR in any letter case, is
					// treated as no SIM. The PIN state is still read, and it can replace all the
					// flags set here.
					imsi = modem.IMSI;

					if (imsi == "" || imsi.ToUpper().IndexOf("SIM FAILURE") >= 0 || imsi.ToUpper().IndexOf("ERROR") >= 0)
					{
						simState.setStatus(SIMStateType.SIMPresent, false);
						simState.setStatus(SIMStateType.PINRequired, false);
						simState.setStatus(SIMStateType.Ready, false);
						simState.setStatus(SIMStateType.SIMBlocked, false);
						simState.setStatus(SIMStateType.PUKRequired, false);

						objValue = modem.Pin(ATCommandType.Read, null, null);

						if (objValue != null && objValue is SIMStateTypes)
						{
							simState = (SIMStateTypes) objValue;
							if (simState.getStatus(SIMStateType.PINRequired) ||
								simState.getStatus(SIMStateType.PUKRequired))
							{
								onSIMSecurityEventOccurred(50204, "SIM locked, credentials required.");
								isPinorPukSet = false;
							}
						}
					}
					else
					{
						simState.setStatus(SIMStateType.SIMPresent, true);
						simState.setStatus(SIMStateType.PINRequired, false);
						simState.setStatus(SIMStateType.Ready, false);
						simState.setStatus(SIMStateType.SIMBlocked, false);
						simState.setStatus(SIMStateType.PUKRequired, false);

						// With a SIM present, the current network object is chosen from the
						// modem's reported type before the PIN state is read.
						setCurrentNetwork();

						objValue = modem.Pin(ATCommandType.Read, null, null);

						if (objValue != null && objValue is SIMStateTypes)
						{
							simState = (SIMStateTypes) objValue;
							if (simState.getStatus(SIMStateType.PINRequired) ||
								simState.getStatus(SIMStateType.PUKRequired))
							{
								onSIMSecurityEventOccurred(50204, "SIM locked, credentials required.");
								isPinorPukSet = false;
							}
						}
					}
					onDeviceInitialized(10006, "Configuring device...");

					try
					{
						modem.ExtendedError = true;
					}
					catch(Exception ex)
					{
						bugHandler.Log(ex, "CyreZo");
					}
					
					// The SIM phonebook is made the preferred phonebook storage.
					modem.SetPreferredPhonebook("SM");

					// Network set-up runs when PINRequired and Ready agree: both false when there
					// is no PIN lock, or both true, as EnableCredentials and EnterCredentials
					// leave them. For example, PINRequired true with Ready false skips set-up and
					// leaves isPinorPukSet false until EnterCredentials succeeds.
					if ((!simState.getStatus(SIMStateType.PINRequired) && !simState.getStatus(SIMStateType.Ready)) || (simState.getStatus(SIMStateType.PINRequired) && simState.getStatus(SIMStateType.Ready)))
					{
						isPinorPukSet = true;
						onDeviceInitialized(10007, "Searching for network...");
						initializeForNetwork();
					}

					// The model ID is read once and reused by later opens and by
					// RefreshDeviceData.
					if (strModelId == null || strModelId == string.Empty)
						strModelId = modem.ModelID;

					device.Driver = strModelId;

					bugHandler.Log(BugsHandler.LogInfoLevel.DEBUGGING, "Beginning thread...", "CyreZo");

					// The polling thread starts only with a SIM present. Without one, curNetwork
					// is reset to the denied GPRS placeholder.
					if (simState.getStatus(SIMStateType.SIMPresent) == true)
					{
						startThread();
						thrdFusion.Start();
					}
					else
					{
						curNetwork = new Gen25Network();
						curNetwork.VolumeUnit = "Bytes";
						curNetwork.TypeOfNetwork = NetworkType.GPRS;
						curNetwork.State = NetworkStateType.denied;
					}

					// Only a SIM needing neither PIN nor PUK makes the open ready. A locked SIM
					// still makes this method return true but leaves isReady false until
					// EnterCredentials sets it.
					if (simState.getStatus(SIMStateType.PINRequired) == false && simState.getStatus(SIMStateType.PUKRequired) == false)
						retValue = true;

					openDevice = true;
				}
				else
					retValue = openDevice = true;

			}
			catch (Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
			finally
			{
				// isReady is only raised here, never lowered. The opened event fires whenever the
				// device ends up ready, including the early return for an already opened device.
				lock(this)
				{
					isCriticalActRunning = false;
					if (isReady == false)
						isReady = retValue;
				}
				if (isReady == true)
				{
					bugHandler.Log(BugsHandler.LogInfoLevel.ERROR, "Fusion device successfully opened.", "CyreZo");
					onDeviceInitialized(10004, "Device successfully opened.");
				}
			}

			// Reports whether the set-up path completed. This differs from isReady when the SIM is
			// locked.
			return openDevice;
		}

		/// <summary>
		/// Closes the device.
		/// </summary>
		/// <returns><c>true</c>, if device was closeed, <c>false</c> otherwise.</returns>
		public override bool CloseDevice()
		{
			bool IsSuccess = false;
			try
			{
				lock(this)
				{
					isCriticalActRunning = true;
				}
				try
				{
					// stopThread clears the running flag so the inner loop breaks at its next
					// check.
					if (((thrdFusion.ThreadState) & (System.Threading.ThreadState.Running)) == System.Threading.ThreadState.Running)
						stopThread();

					// An active dial-up link is torn down before the thread is joined.
					if(connected == true)
						rasCon.Dispose();
					// For a started thread, setting the event ends the outer wait. The thread gets
					// five seconds to finish, then is aborted and given five more.
					if (((thrdFusion.ThreadState) & (System.Threading.ThreadState.Unstarted)) != System.Threading.ThreadState.Unstarted)
					{
						shutdownDevice.Set();
						if (!thrdFusion.Join(5000))
						{
							bugHandler.Log(BugsHandler.LogInfoLevel.DEBUGGING, "Aborting Thread...", "CyreZo");
							thrdFusion.Abort();
							thrdFusion.Join(5000);
						}
						else
							bugHandler.Log(BugsHandler.LogInfoLevel.DEBUGGING, "Thread terminated normally...", "CyreZo");
					}
				}
				catch(Exception ex)
				{
					bugHandler.Log(ex, "CyreZo");
				}

				if (shutdownDevice != null)
					shutdownDevice.Close();
				// A later OpenDevice makes a new event and starts a new thread, since a closed
				// event cannot be waited on and an ended thread cannot be started again.
				shutdownDevice = null;
				thrdFusion = new Thread(new ThreadStart(runFusionProcesses));

				// Detaches the traffic handler so that the next OpenDevice, which attaches it
				// again, does not leave two attached.
				rasCon.TrafficOccurred -= new TrafficOccurredDelegate(onRASTrafficOccurred);

				// The link and modem are released even if the thread shutdown above failed, since
				// that part has its own catch.
				rasCon.Dispose();
				modem.Close();
				modem.Dispose();
				IsSuccess = true;

			}
			catch (Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
			finally
			{
				// Listeners get a disconnect if a link was up, and always a device-removed
				// unavailable event. The open, ready and running flags are then reset so
				// OpenDevice runs its full set-up again.
				if (connected == true)
				{
					bugHandler.Log(BugsHandler.LogInfoLevel.DEBUGGING, "Successfully Disconnected.", "CyreZo"); 
					onConnectionStateChanged(10204, "Disconnected.");
				}
				onNetworkStateChanged(10603, "Device Removed", NetworkStateType.denied);
				lock(this)
				{
					isCriticalActRunning = false;
					openCalled = false;
					isReady = false;
					GC.Collect();
				}
			}
			return IsSuccess;
		}

		/// <summary>
		/// Pause the threads.
		/// </summary>
		/// <returns><c>true</c>, if process was paused, <c>false</c> otherwise.</returns>
		public override bool PauseProcess()
		{
			bool retVal = false;

			try
			{
				retVal = true;
			}
			catch(Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}

			return retVal;
		}

		/// <summary>
		/// Resume the threads.
		/// </summary>
		/// <returns><c>true</c>, if process was resumed, <c>false</c> otherwise.</returns>
		public override bool ResumeProcess()
		{
			return false;
		}

		/// <summary>
		/// Refreshs the device data.
		/// </summary>
		public override void RefreshDeviceData()
		{
			bool gotLock = false;
			try
			{
				// Skipped entirely while another critical operation runs or before the device is
				// ready.
				if (isCriticalActRunning == false && isReady == true)
				{
					lock(this)
					{
						isCriticalActRunning = true;
					}

					if (device != null)
					{
						try
						{
							if ( Monitor.TryEnter(modem, 5000) == true)
							{											
								gotLock = true;

								// Each identity value is read only while its cached copy is null
								// or empty.
								if (strManufacturer == null || strManufacturer == string.Empty)
									strManufacturer = modem.ManufacturerID;

								if (strModelId == null || strModelId == string.Empty)
									strModelId = modem.ModelID;

								if (strRevId == null || strRevId == string.Empty)
									strRevId = modem.RevisionNumber;

								if (strSerialNo == null || strSerialNo == string.Empty)
									strSerialNo = modem.SerialNumber;

								// Blank device names are replaced with fixed default names, and a
								// blank IMEI with the serial number.
								if (device.Name.Trim().Length == 0)
									device.Name = "Vodafone";

								if (device.DescriptiveName.Trim().Length == 0)
									device.DescriptiveName = "Sony Ericsson";

								if (((PCCardModem)device).IMEINo.Trim().Length == 0)
									((PCCardModem)device).IMEINo = strSerialNo;
							}
						}
						catch(Exception ex)
						{
							bugHandler.Log(ex, "CyreZo");
						}
						finally
						{
							if (gotLock == true)
								Monitor.Exit(modem);
						}

						// These are copied to the device even when the lock timed out, in which
						// case they hold whatever was cached before, possibly null.
						device.Driver = strModelId;
						device.Manufacturer = strManufacturer;
						device.Firmware = strRevId;
					}
				}

			}
			catch (Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
			finally
			{
				lock(this)
				{
					isCriticalActRunning = false;
				}
			}
		}
		#endregion

		#region IConnection Members

		/// <summary>
		/// get Connectinfo.
		/// </summary>
		public CurrentConnectionInfo ConnectInfo
		{ get { return curConInfo; } }

		/// <summary>
		/// Occurs when [connection state changed].
		/// </summary>
		public event StateChangedDelegate ConnectionStateChanged;

		/// <summary>
		/// Disconnect this instance.
		/// </summary>
		public bool Disconnect()
		{
			bool retVal = false;

			try
			{
				lock(this)
				{
					isCriticalActRunning = true;
				}

				// The link is closed, the profile name cleared and a disconnect reported. Any
				// failure is logged and rethrown as a ConnectionException with code 10205, and the
				// running flag is still cleared in finally.
				rasCon.Disconnect(true);
				retVal = true;
				profileName = "";

				bugHandler.Log(BugsHandler.LogInfoLevel.DEBUGGING, "Fusion device successfully disconnected.", "CyreZo");
				onConnectionStateChanged(10204, "Disconnected.");
			}
			catch (Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
				throw new ConnectionException(10205, "Cannot disconnect.", ex);
			}

			finally
			{
				lock(this)
				{
					isCriticalActRunning = false;
				}
			}

			return retVal;
		}

		/// <summary>
		/// Aborts the connection.
		/// </summary>
		public bool AbortConnection()
		{
			// Behaves exactly like Disconnect, including the exception it throws.
			return this.Disconnect();	
		}

		/// <summary>
		/// Connect the instance with the Profile given.
		/// </summary>
		/// <param name="profile">Profile.</param>
		public bool Connect(Profile profile)
		{
			bool success = false;

			try
			{
				lock(this)
				{
					isCriticalActRunning = true;
				}

				// Only these two exact profile classes are accepted, not subclasses. This
				// rejection, like any other failure here, leaves the method as a
				// ConnectionException with code 10203.
				if (!(profile.GetType() == typeof(Gen25NetworkProfile) || profile.GetType() == typeof(Gen3NetworkProfile)))
				{
					throw new ZMException(10206, "Incompatible profile.");
				}

				zmProfile = profile;

				if (curNetwork != null)
					bugHandler.Log(BugsHandler.LogInfoLevel.ERROR, "Current Network Type: " + curNetwork.TypeOfNetwork.ToString(), "CyreZo");

				// The port is flushed before the PDP context is written and dialling starts.
				modem.Flush(true);
				bugHandler.Log(BugsHandler.LogInfoLevel.DEBUGGING, "Port flushed successfully.", "CyreZo");

				// The profile is cast to the class for the current network type, so a 3G profile
				// on a GPRS network throws and becomes the connect exception. Other network types
				// fall through and return false without dialling.
				switch(curNetwork.TypeOfNetwork)
				{
					case NetworkType.GPRS:
						Gen25NetworkProfile gprsProfile = (Gen25NetworkProfile)profile;
						setPDPContext(gprsProfile.NetworkInformation.APN, gprsProfile.NetworkInformation.DataCompression, gprsProfile.NetworkInformation.HeaderCompression);
						profileName = gprsProfile.Name;
						// Listeners see the authenticating state, which clears connected and the
						// address, before the blocking dial. The connected state follows only if
						// the dial returns normally.
						onConnectionStateChanged(10207, "Authenticating.");
						rasCon.ConnectSync(device.Name, gprsProfile.DialupInformation, gprsProfile.UserCredentials);
						success = true;
						onConnectionStateChanged(10202, "Connected.");
					break;
					case NetworkType.UMTS:
						Gen3NetworkProfile gen3Profile = (Gen3NetworkProfile)profile;
						setPDPContext(gen3Profile.NetworkInformation.APN, gen3Profile.NetworkInformation.DataCompression, gen3Profile.NetworkInformation.HeaderCompression);
						profileName = gen3Profile.Name;
						onConnectionStateChanged(10207, "Authenticating.");
						rasCon.ConnectSync(device.Name, gen3Profile.DialupInformation, gen3Profile.UserCredentials);
						success = true;
						onConnectionStateChanged(10202, "Connected.");
					break;
				}
			}
			catch(Exception ex)
			{
				throw new ConnectionException(10203, "Cannot connect.", ex);
			}
			finally
			{
				lock(this)
				{
					isCriticalActRunning = false;
				}
			}

			return success;
		}
		#endregion

		#region INetworkSelection Members

		/// <summary>
		/// Scans for networks.
		/// </summary>
		public Network[] ScanForNetworks()
		{
			Network[] newNetworks = null;
			bool gotLock = false;

			try
			{
				lock(this)
				{
					isCriticalActRunning = true;
				}

				int i;
				string str;
				string[] strLn;
				string reg;

				try
				{
					if ( Monitor.TryEnter(modem, 5000) == true)
					{
						gotLock = true;
						// The scan waits up to sixty seconds for the reply, and the running flag
						// keeps the poller off the modem meanwhile.
						str = modem.Write("AT+COPS=?", 60000);
						str = str.Replace("+COPS: ","");
						// Keeps the text up to and including the first comma of the first ",,",
						// drops every "(" and splits on "),". Example:
						// (2,"A","A","12345",2),(1,"B","B","67890",0),,(0,1) becomes
						// 2,"A","A","12345",2),1,"B","B","67890",0), and splits into two records
						// plus an empty piece. Without ",," the substring is empty and no network
						// is built.
						str = str.Substring(0, str.IndexOf(",,") + 1);
						strLn = Regex.Split(str.Replace("(",""), "\\),");
						
						if (strLn.Length > 0)
						{
							// The array has one slot per piece, and skipped empty pieces leave
							// trailing null slots, so the returned array can contain nulls.
							newNetworks = new Gen3Network[strLn.Length];
							int newIndex = 0;
							for (i = 0; i < strLn.Length; i++)
							{
								if (strLn[i] != null)
								{
									if (strLn[i].Trim() != string.Empty)
									{
										string[] strRec = Regex.Split(strLn[i].Replace("+COPS: ",""), ",");

										if (strRec.Length > 0)
										{
											newNetworks[newIndex] = new Gen3Network();
													
											// Status "0" maps to not registered, "1" and "2" to
											// available and "3" to inactive; any other value keeps
											// the default state.
											reg = strRec[0].Replace("(", "");
											if (reg == "0")
												newNetworks[newIndex].State = NetworkStateType.notRegistered;
											else if (reg == "1")
												newNetworks[newIndex].State = NetworkStateType.available;
											else if (reg == "2")
												newNetworks[newIndex].State = NetworkStateType.available;
											else if (reg == "3")
												newNetworks[newIndex].State = NetworkStateType.inactive;

											if (strRec.Length > 1)
											{
												((Gen3Network)newNetworks[newIndex]).Name = Regex.Replace(strRec[1], "\"", "");
												bugHandler.Log(BugsHandler.LogInfoLevel.DEBUGGING, "Current network name: " + ((Gen3Network)newNetworks[newIndex]).Name , "CyreZo");									
												if (strRec.Length > 3)
												{
													// The fourth field, without quotes, is split into a
													// three-character MCC and a two-character MNC, so
													// "12345" gives 123 and 45. A code shorter than five
													// characters throws, which is logged, and the
													// networks built so far are returned.
													reg = Regex.Replace(strRec[3], "\"", "");
													((Gen3Network)newNetworks[newIndex]).MCC = reg.Substring(0, 3);
													((Gen3Network)newNetworks[newIndex]).MNC = reg.Substring(3, 2);
												}
											}

											newIndex++;//for correct network id
										}
									}
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					bugHandler.Log(ex, "CyreZo");
				}
				finally
				{
					if (gotLock == true)
						Monitor.Exit(modem);
				}
			}
			catch (Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
			finally
			{
				lock(this)
				{
					isCriticalActRunning = false;
				}
			}

			return newNetworks;
		}

		/// <summary>
		/// Occurs when [network selected].
		/// </summary>
		public event StateChangedDelegate NetworkSelected;

		/// <summary>
		/// Gets the selected.
		/// </summary>
		public Network Selected
		{
			get { return curNetwork; }
		}

		/// <summary>
		/// Gets or sets the mode of selection.
		/// </summary>
		public NetworkSelectionMode ModeOfSelection
		{
			get { return curNetSelMode; }
			set
			{
			}
		}

		/// <summary>
		/// Selects the network.
		/// </summary>
		/// <param name="newNetwork">NewNetwork.</param>
		public bool SelectNetwork(Network newNetwork)
		{
			bool success, gotLock;
			success = gotLock = false;
			object retInd;

			try
			{
				lock(this)
				{
					isCriticalActRunning = true;
				}

				// The write uses the chosen network's name, and only a reply whose text is exactly
				// OK counts as success.
				if (newNetwork is Gen25Network)
				{
					try
					{
						if ( Monitor.TryEnter(modem, 5000) == true)
						{
							gotLock = true;
							retInd = modem.NetworkOperator(ATCommandType.Write, ((Gen25Network)newNetwork).Name);
							if (retInd.ToString() == "OK")
							{
								success = true;
								curNetSelMode = NetworkSelectionMode.Manual;
								((Gen25Network)curNetwork).MNC = ((Gen25Network)newNetwork).MNC;
								((Gen25Network)curNetwork).MCC = ((Gen25Network)newNetwork).MCC;
								((Gen25Network)curNetwork).Name = ((Gen25Network)newNetwork).Name;

								curNetwork.State = NetworkStateType.available;
								((Gen25Network)curNetwork).SignalStrength = SignalStrengthType.moreThan51dBm;
								onNetworkStateChanged(10602, "Network available.", curNetwork.State);
								bugHandler.Log(BugsHandler.LogInfoLevel.DEBUGGING, "Current network name: " + ((Gen25Network)newNetwork).Name , "CyreZo");
							}
						}
					}
					catch(Exception ex)
					{
						bugHandler.Log(ex, "CyreZo");
					}
					finally
					{
						if (gotLock == true)
							Monitor.Exit(modem);
					}
				}
				else if (newNetwork is Gen3Network)
				{
					try
					{
						if ( Monitor.TryEnter(modem, 5000) == true)
						{
							gotLock = true;
							retInd = modem.NetworkOperator(ATCommandType.Write, ((Gen3Network)newNetwork).Name);
							if (retInd.ToString() == "OK")
							{
								success = true;
								curNetSelMode = NetworkSelectionMode.Manual;
								((Gen3Network)curNetwork).MNC = ((Gen3Network)newNetwork).MNC;
								((Gen3Network)curNetwork).MCC = ((Gen3Network)newNetwork).MCC;
								((Gen3Network)curNetwork).Name = ((Gen3Network)newNetwork).Name;

								curNetwork.State = NetworkStateType.available;
								((Gen3Network)curNetwork).SignalStrength = SignalStrengthType.moreThan51dBm;
								onNetworkStateChanged(10602, "Network available.", curNetwork.State);
							}
						}
					}
					catch (Exception ex)
					{
						bugHandler.Log(ex, "CyreZo");
					}
					finally
					{
						if (gotLock == true)
							Monitor.Exit(modem);
					}
				}

			}
			catch (Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
			finally
			{
				lock(this)
				{
					isCriticalActRunning = false;
				}
			}

			return success;
		}
		#endregion

		#region INetworkState Members

		/// <summary>
		/// Occurs when [traffic occurred].
		/// </summary>
		public event TrafficOccurredDelegate TrafficOccurred;

		/// <summary>
		/// Gets or sets the state of the active.
		/// </summary>
		public NetworkStateType ActiveState
		{
			get { return curNetwork.State; }
			set { throw new ZMException(10601, "Not implemented."); }
		}
		/// <summary>
		/// Occurs when [network state changed].
		/// </summary>
		public event NetworkStateChangedDelegate NetworkStateChanged;
		#endregion

		#region IRadio Members

		/// <summary>
		/// Gets or sets a value indicating whether set the Radio Off or ON.
		/// </summary>
		/// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
		public bool Enabled
		{
			get { return enabled; }
			set
			{
				bool gotLock = false;
				try
				{
					lock(this)
					{
						isCriticalActRunning = true;
					}

					try
					{
						// enabled changes only when the power write succeeds under the lock.
						if ( Monitor.TryEnter(modem, 5000) == true)
						{
							gotLock = true;
							modem.Power = value;
							enabled = value;
						}
					}
					catch (Exception ex)
					{
						bugHandler.Log(ex, "CyreZo");
					}
					finally
					{
						if (gotLock == true)
							Monitor.Exit(modem);
					}

					// Turning off waits two seconds, marks curNetwork denied, and reports lowest
					// signal and then unavailable, with a half-second gap between the two
					// asynchronous events.
					if (value == false)
					{
						Thread.Sleep(2000);
						curNetwork.State = NetworkStateType.denied;
						onSignalStrengthChanged(SignalStrengthType.lessThanMinus113dBm);
						Thread.Sleep(500);
						onNetworkStateChanged(10603, "Network unavailable due to power off.", curNetwork.State);
					}
					else if (value == true)
					{
						// Turning on waits two seconds, writes AT+COPS=0,0 and then waits seven
						// more seconds. The setter therefore blocks for about nine seconds while
						// the running flag holds the poller off.
						try
						{
							Thread.Sleep(2000);
							if ( Monitor.TryEnter(modem, 5000) == true)
							{
								gotLock = true;
								modem.Write("AT+COPS=0,0", 4000);
							}
							Thread.Sleep(7000);
						}
						catch (Exception ex)
						{
							bugHandler.Log(ex, "CyreZo");
						}
						finally
						{
							if (gotLock == true)
								Monitor.Exit(modem);
						}
					}
				}
				catch (Exception ex)
				{
					bugHandler.Log(ex, "CyreZo");
				}
				finally
				{
					lock(this)
					{
						isCriticalActRunning = false;
					}
				}
			}
		}
		#endregion

		#region ISIM Members

		/// <summary>
		/// Gets or sets the SIM status.
		/// </summary>
		public SIMStateTypes SIMStatus
		{
			get { return simState; }
			set { simState = value; }
		}
		/// <summary>
		/// Occurs when [SIM Security event occurred].
		/// </summary>
		public event StateChangedDelegate SIMSecurityEventOccurred;

		/// <summary>
		/// Enables the credentials.
		/// </summary>
		/// <param name="enabled">If set to <c>true</c> enabled.</param>
		/// <param name="pinValue">PinValue.</param>
		public bool EnableCredentials(bool enabled, string pinValue)
		{
			bool success, gotLock;
			success = gotLock = false;
			try
			{
				lock(this)
				{
					isCriticalActRunning = true;
				}

				try
				{
					if ( Monitor.TryEnter(modem, 5000) == true)
					{
						gotLock = true;
						// success only means that the lock call returned without throwing.
						modem.SetSIMLock(pinValue, enabled);
						success = true;
					}
				}
				catch(Exception ex)
				{
					bugHandler.Log(ex, "CyreZo");
				}
				finally
				{
					if (gotLock == true)
						Monitor.Exit(modem);
				}
				// Enabling leaves PINRequired and Ready both true, the pair OpenDevice treats as
				// an already accepted PIN. Disabling, or any failure, clears all four flags.
				if (success)
					if (enabled)
					{
						simState.setStatus(SIMStateType.PINRequired, true);
						simState.setStatus(SIMStateType.Ready, true);
						simState.setStatus(SIMStateType.PUKRequired, false);
						simState.setStatus(SIMStateType.SIMBlocked, false);
					}
					else
					{
						simState.setStatus(SIMStateType.PINRequired, false);
						simState.setStatus(SIMStateType.Ready, false);
						simState.setStatus(SIMStateType.PUKRequired, false);
						simState.setStatus(SIMStateType.SIMBlocked, false);
					}
				else
				{
					simState.setStatus(SIMStateType.PINRequired, false);
					simState.setStatus(SIMStateType.Ready, false);
					simState.setStatus(SIMStateType.PUKRequired, false);
					simState.setStatus(SIMStateType.SIMBlocked, false);
				}

			}
			catch (Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
			finally
			{
				lock(this)
				{
					isCriticalActRunning = false;
				}
			}

			return success;
		}

		/// <summary>
		/// Enters the credentials.
		/// </summary>
		/// <param name="currentPINPUK">CurrentPINPUK.</param>
		/// <param name="newPIN">NewPIN.</param>
		public bool EnterCredentials(string currentPINPUK, string newPIN)
		{
			bool success, gotLock;
			success = gotLock = false;
			bool isPUK = false;
			object retValue;
			retValue = null;
			try
			{
				lock(this)
				{
					isCriticalActRunning = true;
				}

				// PUK entry comes first: with PUKRequired set, the PUK and new PIN are sent,
				// otherwise with PINRequired set only the PIN. With neither flag set nothing is
				// sent and the call returns false.
				if (simState.getStatus(SIMStateType.PUKRequired))
				{
					try
					{
						if ( Monitor.TryEnter(modem, 5000) == true)
						{
							gotLock = true;
							retValue = modem.Pin(ATCommandType.Write, currentPINPUK, newPIN);
							isPUK = true;
						}
					}
					catch (Exception ex)
					{
						bugHandler.Log(ex, "CyreZo");
					}
					finally
					{
						if (gotLock == true)
							Monitor.Exit(modem);
					}

				}
				else if (simState.getStatus(SIMStateType.PINRequired))
				{
					try
					{
						if ( Monitor.TryEnter(modem, 5000) == true)
						{
							gotLock = true;
							retValue = modem.Pin(ATCommandType.Write, currentPINPUK, null);
							isPUK = false;
						}
					}
					catch(Exception ex)
					{
						bugHandler.Log(ex, "CyreZo");
					}
					finally
					{
						if (gotLock == true)
							Monitor.Exit(modem);
					}
				}

				// Success needs a reply whose text contains OK.
				if (retValue != null)
					if (retValue.ToString().IndexOf("OK") >= 0)
					{
						success = true;
						if (isPUK == false)
						{
							simState.setStatus(SIMStateType.PINRequired, true);
							simState.setStatus(SIMStateType.Ready, true);
							simState.setStatus(SIMStateType.PUKRequired, false);
							simState.setStatus(SIMStateType.SIMBlocked, false);
						}
						else
						{
							// After a PUK entry, as after a PIN entry, PUKRequired and
							// SIMBlocked are cleared.
							simState.setStatus(SIMStateType.PINRequired, true);
							simState.setStatus(SIMStateType.Ready, true);
							simState.setStatus(SIMStateType.PUKRequired, false);
							simState.setStatus(SIMStateType.SIMBlocked, false);
						}
					}
					else
					{
						// A rejected code keeps PINRequired, clears Ready, and sets PUKRequired
						// and SIMBlocked only if a PUK was being tried.
						simState.setStatus(SIMStateType.PINRequired, true);
						simState.setStatus(SIMStateType.Ready, false);
						simState.setStatus(SIMStateType.PUKRequired, isPUK);
						simState.setStatus(SIMStateType.SIMBlocked, isPUK);
					}
			}
			catch (Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
			finally
			{
				lock(this)
				{
					isCriticalActRunning = false;
				}
			}

			// After the running flag is cleared, a successful entry runs network set-up, marks the
			// device ready, raises the matched event and opens the gate. The poller's outer wait
			// then starts the inner loop again.
			if (success == true)
			{
				initializeForNetwork();
				isReady = true;
				onSIMSecurityEventOccurred(50206, "Credentials Matched");
				isPinorPukSet = true;
			}

			return success;
		}

		/// <summary>
		/// Changes the credentials.
		/// </summary>
		/// <param name="currentPIN">CurrentPIN.</param>
		/// <param name="newPIN">NewPIN.</param>
		public bool ChangeCredentials(string currentPIN, string newPIN)
		{

			bool success, gotLock;
			success = gotLock = false;
			try
			{
				lock(this)
				{
					isCriticalActRunning = true;
				}

				try
				{
					if ( Monitor.TryEnter(modem, 5000) == true)
					{
						gotLock = true;
						// success only means that the call returned without throwing; the SIM
						// flags are not touched.
						modem.ChangePIN(currentPIN, newPIN);
						success = true;
					}
				}
				catch(Exception ex)
				{
					bugHandler.Log(ex, "CyreZo");
				}
				finally
				{
					if (gotLock == true)
						Monitor.Exit(modem);
				}
			}
			catch (Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
			finally
			{
				lock(this)
				{
					isCriticalActRunning = false;
				}
			}

			return success;
		}
		#endregion

		#region IWirelessNetworkState Members

		/// <summary>
		/// Occurs when [signal strength changed].
		/// </summary>
		public event SignalStrengthDelegate SignalStrengthChanged;
			
		#endregion

		#region ISwitchableNetwork Members

		/// <summary>
		/// Switches the network.
		/// </summary>
		/// <param name="newNetworkType">NewNetworkType.</param>
		public bool SwitchNetwork(NetworkType newNetworkType)
		{
			throw new ZMException(10801,"Not implemented.");
		}

		/// <summary>
		/// Gets the type of the active.
		/// </summary>
		public NetworkType ActiveType
		{
			get { return curNetwork.TypeOfNetwork; }
		}

		/// <summary>
		/// Occurs when [network switched].
		/// </summary>
		public event StateChangedDelegate NetworkSwitched;
		 
		#endregion

		#region ISMS Members

		/// <summary>
		/// Deletes the SMS.
		/// </summary>
		/// <param name="index">Index.</param>
		public bool DeleteSMS(int index)
		{
			throw new ZMException(50401,"Delete SMS not implemented.");
		}

		/// <summary>
		/// Gets or sets the settings.
		/// </summary>
		public SMSSettings Settings
		{
			get
			{
				// Reading the settings triggers SMS set-up on first use. A failed set-up returns
				// settings with an empty service centre number.
				if (smsConfigured == false)
				{
					ConfigureSMS();
				}
				return smsConfig;
			}
			set
			{
				bool gotLock = false;
				try
				{
					lock(this)
					{
						isCriticalActRunning = true;
					}

					try
					{
						if ( Monitor.TryEnter(modem, 5000) == true)
						{
							gotLock = true;
							// The stored settings are replaced only when the modem accepts the new
							// service centre number under the lock.
							modem.ServiceCentreNo = value.ServiceCentreNo;
							smsConfig = value;
						}
					}
					catch (Exception ex)
					{
						bugHandler.Log(ex, "CyreZo");
					}
					finally
					{
						if (gotLock == true)
							Monitor.Exit(modem);
					}
				}
				catch (Exception ex)
				{
					bugHandler.Log(ex, "CyreZo");
				}
				finally
				{
					lock(this)
					{
						isCriticalActRunning = false;
					}
				}
			}
		}

		/// <summary>
		/// Deletes the Messages.
		/// </summary>
		/// <param name="index">Index.</param>
		/// <param name="flagValue">FlagValue.</param>
		public bool DeleteAllSMS(int index, SMSFlag flagValue)
		{
			throw new ZMException(50401, "Delete all SMS not implemented.");
		}

		/// <summary>
		/// Configures the SMS.
		/// </summary>
		public bool ConfigureSMS()
		{
			bool result, gotLock;
			result = gotLock = false;

			try
			{
				lock(this)
				{
					isCriticalActRunning = true;
				}

				if (smsConfigured == false)
				{
					try
					{
						// TryEnter without a timeout returns at once. A busy modem counts as an
						// error reply, which leaves SMS unconfigured for a later retry.
						if(Monitor.TryEnter(modem) == true)
						{
							gotLock = true;
							
							// get the service centre
							smsConfig.ServiceCentreNo = modem.ServiceCentreNo;

							// PDU mode and SIM message storage are selected together with the
							// number read.
							modem.IsPDU = true;
						
							modem.SetPreferredStore("SM");
						}
						else
						{
							smsConfig.ServiceCentreNo = "ERROR";
						}
					}
					catch (Exception ex)
					{
						bugHandler.Log(ex, "CyreZo");
					}
					finally
					{
						if (gotLock == true)
							Monitor.Exit(modem);
					}
					
					// A reply that still contains ERROR or CSCA is treated as a failed read: the
					// number is cleared and the call returns false.
					if (smsConfig.ServiceCentreNo.IndexOf("ERROR") >= 0 || smsConfig.ServiceCentreNo.IndexOf("CSCA") >= 0)
					{
						smsConfig.ServiceCentreNo = "";
						result = smsConfigured = false;
					}
					else
						result = smsConfigured = true;
				}
			}
			catch (Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
			finally
			{
				lock(this)
				{
					isCriticalActRunning = false;
				}
			}

			return result;
		}

		/// <summary>
		/// Reads a SMS.
		/// </summary>
		/// <param name="index">Index.</param>
		public SMSInfo ReadSMS(int index)
		{
			throw new ZMException(50401, "Delete all SMS not implemented.");
		}

		/// <summary>
		/// Sends the SMS.
		/// </summary>
		/// <param name="newMessage">NewMessage.</param>
		public int SendSMS(SMSInfo newMessage)
		{
			int result = 0;
			bool gotLock = false;
			string strCmdRes = "";
			string strRes = "";
			string []strLn = null;

			try
			{
				lock(this)
				{
					isCriticalActRunning = true;
				}

				if (smsConfigured == false)
				{
					ConfigureSMS();
				}

				try
				{
					// Nothing is sent, and 0 is returned, when SMS set-up failed or the lock is
					// not taken within five seconds.
					if( Monitor.TryEnter(modem, 5000) && smsConfigured==true)
					{
						gotLock = true;

						// The modem is put in text mode for the send and returned afterwards to
						// PDU mode, the mode ConfigureSMS selects for reading.
						strCmdRes = modem.Write("AT+CMGF=1", 3000);
						if (strCmdRes.IndexOf("OK") >= 0)
							bugHandler.Log(BugsHandler.LogInfoLevel.ERROR, "Setting sms mode in text mode.", "CyreZo");

						
						strRes = modem.Write("AT+CSCA?", 3000);
						// "+CSCA:" and line breaks are removed, then the reply is split on commas.
						// The second field is passed on to SendMessage. Without one nothing is
						// sent, and PDU mode is still restored.
						if (strRes.IndexOf("CSCA") >= 0)
						{
							strRes = strRes.Replace("\n","");
							strRes = strRes.Replace("\r","");
							strRes = strRes.Replace("+CSCA:","");
							strLn = System.Text.RegularExpressions.Regex.Split(strRes, ",");
						}

						if (strLn != null && strLn.Length > 1)
							result = modem.SendMessage(newMessage.PhoneNo, strLn[1], newMessage.Message);

						strCmdRes = modem.Write("AT+CMGF=0", 3000);
						if (strCmdRes.IndexOf("OK") >= 0)
							bugHandler.Log(BugsHandler.LogInfoLevel.ERROR, "Setting sms mode in pdu mode.", "CyreZo");
					}
					else
						result = 0;
				}
				catch (Exception ex)
				{
					bugHandler.Log(ex, "CyreZo");
				}
				finally
				{
					if (gotLock == true)
						Monitor.Exit(modem);
				}
			}
			catch (Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
			finally
			{
				lock(this)
				{
					isCriticalActRunning = false;
				}
			}

			return result;
		}

		/// <summary>
		/// Sends the SMS.
		/// </summary>
		/// <param name="newSMS">NewSMS.</param>
		public int SendSMS(string newSMS)
		{
			int result = 0;
			bool gotLock = false;

			try
			{
				lock(this)
				{
					isCriticalActRunning = true;
				}

				if (smsConfigured == false)
				{
					ConfigureSMS();
				}

				try
				{
					if( Monitor.TryEnter(modem, 5000) && smsConfigured==true)
					{
						gotLock = true;
						// The prepared text goes straight to the modem, under the same
						// configuration and lock rules as the other overload.
						result = modem.SendMessage(newSMS);

					}
					else
						result = 0;
				}
				catch (Exception ex)
				{
					bugHandler.Log(ex, "CyreZo");
				}
				finally
				{
					if (gotLock == true)
						Monitor.Exit(modem);
				}
			}
			catch (Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
			finally
			{
				lock(this)
				{
					isCriticalActRunning = false;
				}
			}

			return result;
		}

		/// <summary>
		/// Reads all SMS.
		/// </summary>
		/// <param name="flagValue">FlagValue.</param>
		public SMSInfo[] ReadAllSMS(SMSFlag flagValue)
		{
			SMSInfo[] curSMS = null;
			bool gotLock = false;

			try
			{
				// Unlike the other public operations it leaves the running flag alone, so the
				// poller can call it. It returns null when the lock times out or the read throws.
				if ( Monitor.TryEnter(modem, 5000) == true)
				{
					gotLock = true;
					curSMS = modem.ReadAllSMS(true,true,true);
				}
			}
			catch (Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
			finally
			{
				if (gotLock == true)
					Monitor.Exit(modem);
			}

			return curSMS;
		}

		/// <summary>
		/// Gets a value indicating whether ([supports PDU]).
		/// </summary>
		/// <value><c>true</c> if [supports PDU]; otherwise, <c>false</c>.</value>
		public bool SupportsPDU
		{
			get { return false; }
		}
		/// <summary>
		/// Occurs when [SMS arrived].
		/// </summary>
		public event SMSArrivedDelegate SMSArrived;
		
		#endregion

		#region IPhonebook Members

		/// <summary>
		/// Sets the active memory.
		/// </summary>
		/// <param name="memory">Memory.</param>
		public bool SetActiveMemory(string memory)
		{
			bool result, gotLock;
			result = gotLock = false;

			try
			{
				lock(this)
				{
					isCriticalActRunning = true;
				}

				try
				{
					if ( Monitor.TryEnter(modem, 5000) == true)
					{
						gotLock = true;
						// Returns the modem's own result for selecting the store, or false if the
						// lock is not obtained.
						result = modem.SetPreferredPhonebook(memory);
					}
				}
				catch (Exception ex)
				{
					bugHandler.Log(ex, "CyreZo");
				}
				finally
				{
					if (gotLock == true)
						Monitor.Exit(modem);
				}
			}
			catch (Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
			finally
			{
				lock(this)
				{
					isCriticalActRunning = false;
				}
			}

			return result;
		}

		/// <summary>
		/// Gets the memory settings.
		/// </summary>
		public PhonebookMemory GetMemorySettings()
		{
			PhonebookMemory curPBookInfo = null;


			String MemLocation;
			int TotalLocation;
			int UsedLocation;
			bool gotLock = false;

			try
			{
				lock(this)
				{
					isCriticalActRunning = true;
				}
					
				MemLocation = "";
				TotalLocation = UsedLocation = 0;

				try
				{
					if ( Monitor.TryEnter(modem, 5000) == true)
					{
						gotLock = true;
						// The totals stay zero when the lock is not obtained or the read fails,
						// and such a zero summary is still cached below.
						modem.GetPreferredPhonebook(phoneBook, ref TotalLocation, ref UsedLocation);
					}
				}
				catch (Exception ex)
				{
					bugHandler.Log(ex, "CyreZo");
				}
				finally
				{
					if (gotLock == true)
						Monitor.Exit(modem);
				}

				curPBookInfo = new PhonebookMemory(MemLocation,TotalLocation,UsedLocation);
					
			}
			catch (Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
			finally
			{
				lock(this)
				{
					isCriticalActRunning = false;
				}
			}
			
			// Only the first result is cached, and from then on GetEntries reads that many
			// locations.
			if (pbookSummary == null)
				pbookSummary = curPBookInfo;
			
			return curPBookInfo;
		}

		/// <summary>
		/// Saves the entry.
		/// </summary>
		/// <param name="newEntry">NewEntry.</param>
		public bool SaveEntry(PhonebookEntry newEntry)
		{
			bool success, gotLock;
			success = gotLock =  false;

			try
			{
				lock(this)
				{
					isCriticalActRunning = true;
				}
			
				try
				{
					if ( Monitor.TryEnter(modem, 5000) == true)
					{	
						gotLock = true;
						modem.WriteEntry(newEntry);
						success = true;
					}
				}
				catch (Exception ex)
				{
					bugHandler.Log(ex, "CyreZo");
				}
				finally
				{
					if (gotLock == true)
						Monitor.Exit(modem);
				}
			}
			catch (Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
			finally
			{
				lock(this)
				{
					isCriticalActRunning = false;
				}
			}

			return success;
		}

		/// <summary>
		/// Deletes the entry.
		/// </summary>
		/// <param name="index">Index.</param>
		public bool DeleteEntry(int index)
		{
			return true;
		}

		/// <summary>
		/// Gets the entries.
		/// </summary>
		public PhonebookCollection GetEntries()
		{
			PhonebookCollection cPBook = null;
			bool gotLock = false;

			try
			{
				lock(this)
				{
					isCriticalActRunning = true;
				}

				try
				{
					if ( Monitor.TryEnter(modem, 5000) == true)
					{
						gotLock = true;

						// GetMemorySettings is called with the modem lock held, re-entering the
						// same monitor on this thread.
						if (pbookSummary == null)
							GetMemorySettings();

						if (pbookSummary != null)
							cPBook = modem.ReadEntries(pbookSummary.TotalLocations);
						else
							bugHandler.Log(BugsHandler.LogInfoLevel.ERROR, "Unable to retieve phonebook memory settings.", "CyreZo");
					}
				}
				catch (Exception ex)
				{
					bugHandler.Log(ex, "CyreZo");
				}
				finally
				{
					if (gotLock == true)
						Monitor.Exit(modem);
				}
			}
			catch (Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
			finally
			{
				lock(this)
				{
					isCriticalActRunning = false;
				}
			}

			return cPBook;
		}
		#endregion

		#region IBandSelection Members

		/// <summary>
		/// Gets the supported bands.
		/// </summary>
		public BandsCollection SupportedBands
		{
			get
			{
				string strRes = "";
				int iChoice;
				bool gotLock = false;
				
				// The modem is queried only on the first read. Later reads return the cached list,
				// which SelectBand keeps current.
				if (bands == null)
				{	
					iChoice = 4;
					try
					{
						lock(this)
						{
							isCriticalActRunning = true;
						}

						try
						{
							if ( Monitor.TryEnter(modem, 5000) == true)
							{
								gotLock = true;
								strRes = modem.Write("AT*EBSE?");
							}
						}
						catch (Exception ex)
						{
							bugHandler.Log(ex, "CyreZo");
						}
						finally
						{
							if (gotLock == true)
								Monitor.Exit(modem);
						}
					
						// Only the last character of the reply is parsed. A reply ending in "1"
						// selects index 1, while a non-digit last character leaves the choice at
						// 4.
						if (strRes.Trim().Length > 1)
						{
							strRes = strRes.Substring(strRes.Length - 1, 1);
							try
							{
								iChoice = int.Parse(strRes);
							}
							catch
							{
							}
						}
					}
					catch (Exception ex)
					{
						bugHandler.Log(ex, "CyreZo");
					}
					finally
					{
						lock(this)
						{
							isCriticalActRunning = false;
						}
					}

					// Five bands with values 0 to 4 are listed, and only the one equal to the
					// parsed choice is marked selected.
					bands = new BandsCollection();
					bands.Add(new Band("GSM 900", 0, (iChoice == 0)));
					bands.Add(new Band("DCS 1800", 1, (iChoice == 1)));
					bands.Add(new Band("Dual Band", 2, (iChoice == 2)));
					bands.Add(new Band("PCS 1900", 3, (iChoice == 3)));
					bands.Add(new Band("Auto", 4, (iChoice == 4)));
				}
			
				return bands;
			}
		}

		/// <summary>
		/// Gets the active band.
		/// </summary>
		public Band ActiveBand
		{
			get
			{
				// Returns the first selected band from the cached list, or an empty placeholder
				// with value 0. SupportedBands must have built the list first.
				Band activeBand = new Band("", 0, false);
				for (int i = 0; i < bands.Count; i++)
				{
					if (bands[i].Selected)
					{
						activeBand = bands[i];
						break;
					}
				}
				return activeBand;
			}
		}

		/// <summary>
		/// Selects the band.
		/// </summary>
		/// <param name="newBand">NewBand.</param>
		public bool SelectBand(Band newBand)
		{
			bool retVal, gotLock;
			retVal = gotLock = false;
			string strCmdRes = "";

			try
			{
				lock(this)
				{
					isCriticalActRunning = true;
				}

				try
				{
					if ( Monitor.TryEnter(modem, 5000) == true)
					{
						gotLock = true;
						strCmdRes = modem.Write("AT*EBSE=" + newBand.Value.ToString());
					}
				}
				catch (Exception ex)
				{
					bugHandler.Log(ex, "CyreZo");
				}
				finally
				{
					if (gotLock == true)
						Monitor.Exit(modem);
				}

				// Success needs a reply longer than one character that contains OK. Only then is
				// the cached list updated so that just the bands with the new value are selected.
				if (strCmdRes.Trim().Length > 1 && strCmdRes.IndexOf("OK") >= 0)
					retVal = true;
			
				if (retVal == true)
				{
					for (int i = 0; i < bands.Count; i++)
					{
						if (bands[i].Value == newBand.Value)
						{
							retVal = true;
							bands[i].Selected = true;
						}
						else
							bands[i].Selected = false;
					}
				}
			}
			catch (Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
			finally
			{
				lock(this)
				{
					isCriticalActRunning = false;
				}
			}
		
			return retVal;
		}
		#endregion
	}
}
