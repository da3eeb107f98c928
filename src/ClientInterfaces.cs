using System;
using System.Collections;

namespace ClientInterfaces
{
	#region Enumerations
	/// <summary>
	/// Bearer of a network.
	/// </summary>
	public enum NetworkType
	{
		GPRS,
		UMTS
	}

	/// <summary>
	/// Registration state of a network.
	/// </summary>
	public enum NetworkStateType
	{
		notRegistered,
		available,
		denied,
		inactive
	}

	/// <summary>
	/// Signal strength bands of +CSQ (3GPP TS 27.007).
	/// </summary>
	public enum SignalStrengthType
	{
		lessThanMinus113dBm,
		minus111dBm,
		minus109ToMinus53dBm,
		moreThan51dBm
	}

	/// <summary>
	/// How the operator is chosen.
	/// </summary>
	public enum NetworkSelectionMode
	{
		Automatic,
		Manual
	}

	/// <summary>
	/// States that a SIM can be in.
	/// </summary>
	public enum SIMStateType
	{
		SIMPresent,
		PINRequired,
		PUKRequired,
		SIMBlocked,
		Ready
	}

	/// <summary>
	/// Messages that a read or delete takes.
	/// </summary>
	public enum SMSFlag
	{
		All
	}
	#endregion

	#region Delegates
	/// <summary>
	/// A state change of the device, with its code and message.
	/// </summary>
	public delegate void StateChangedDelegate(NetworkType networkType, int code, string message);

	/// <summary>
	/// A change of the network's state.
	/// </summary>
	public delegate void NetworkStateChangedDelegate(NetworkType networkType, int code, string message, NetworkStateType state);

	/// <summary>
	/// A change of the signal strength.
	/// </summary>
	public delegate void SignalStrengthDelegate(NetworkType networkType, SignalStrengthType signalStrength);

	/// <summary>
	/// Bytes sent and received on the connection so far.
	/// </summary>
	public delegate void TrafficOccurredDelegate(NetworkType networkType, int sentBytes, int receivedBytes);

	/// <summary>
	/// Messages that arrived.
	/// </summary>
	public delegate void SMSArrivedDelegate(NetworkType networkType, SMSInfo[] messages);
	#endregion

	#region Networks
	/// <summary>
	/// A network.
	/// </summary>
	public class Network
	{
		public NetworkStateType State;
		public NetworkType TypeOfNetwork;
		public string VolumeUnit = "";
	}

	/// <summary>
	/// A UMTS network and its operator.
	/// </summary>
	public class Gen3Network: Network
	{
		public string Name = "";
		public string MCC = "";
		public string MNC = "";
		public SignalStrengthType SignalStrength;
	}

	/// <summary>
	/// A GPRS network and its operator.
	/// </summary>
	public class Gen25Network: Gen3Network
	{
	}
	#endregion

	#region SIM, SMS and Bands
	/// <summary>
	/// The states that a SIM is in.
	/// </summary>
	public class SIMStateTypes
	{
		private bool []states = new bool[5];

		/// <summary>
		/// Gets whether the SIM is in the given state.
		/// </summary>
		/// <param name="state">State.</param>
		public bool getStatus(SIMStateType state)
		{
			return states[(int)state];
		}

		/// <summary>
		/// Sets whether the SIM is in the given state.
		/// </summary>
		/// <param name="state">State.</param>
		/// <param name="value">Value.</param>
		public void setStatus(SIMStateType state, bool value)
		{
			states[(int)state] = value;
		}
	}

	/// <summary>
	/// SMS settings.
	/// </summary>
	public class SMSSettings
	{
		public string ServiceCentreNo = "";
	}

	/// <summary>
	/// A short message.
	/// </summary>
	public class SMSInfo
	{
		public string PhoneNo = "";
		public string Message = "";
	}

	/// <summary>
	/// A radio band.
	/// </summary>
	public class Band
	{
		public string Name;
		public int Value;
		public bool Selected;

		/// <summary>
		/// Creates a band.
		/// </summary>
		/// <param name="name">Name.</param>
		/// <param name="value">Value.</param>
		/// <param name="selected">If set to <c>true</c> selected.</param>
		public Band(string name, int value, bool selected)
		{
			Name = name;
			Value = value;
			Selected = selected;
		}
	}

	/// <summary>
	/// A list of bands.
	/// </summary>
	public class BandsCollection: CollectionBase
	{
		/// <summary>
		/// Adds a band.
		/// </summary>
		/// <param name="band">Band.</param>
		public void Add(Band band)
		{
			List.Add(band);
		}

		/// <summary>
		/// Gets the band at the index.
		/// </summary>
		public Band this[int index]
		{
			get { return (Band)List[index]; }
		}
	}
	#endregion

	#region Connection and Profiles
	/// <summary>
	/// The current connection.
	/// </summary>
	public class CurrentConnectionInfo
	{
		public string IPAddress = "";
	}

	/// <summary>
	/// A connection profile.
	/// </summary>
	public class Profile
	{
		public string Name = "";
	}

	/// <summary>
	/// Packet data settings of a profile.
	/// </summary>
	public class NetworkInformation
	{
		public string APN = "";
		public bool DataCompression;
		public bool HeaderCompression;
	}

	/// <summary>
	/// Dial-up settings of a profile.
	/// </summary>
	public class DialupInformation
	{
		public string PhoneNumber = "";
	}

	/// <summary>
	/// Credentials of a profile.
	/// </summary>
	public class UserCredentials
	{
		public string UserName = "";
		public string Password = "";
	}

	/// <summary>
	/// A profile for a GPRS connection.
	/// </summary>
	public class Gen25NetworkProfile: Profile
	{
		public NetworkInformation NetworkInformation = new NetworkInformation();
		public DialupInformation DialupInformation = new DialupInformation();
		public UserCredentials UserCredentials = new UserCredentials();
	}

	/// <summary>
	/// A profile for a UMTS connection.
	/// </summary>
	public class Gen3NetworkProfile: Profile
	{
		public NetworkInformation NetworkInformation = new NetworkInformation();
		public DialupInformation DialupInformation = new DialupInformation();
		public UserCredentials UserCredentials = new UserCredentials();
	}
	#endregion

	#region Devices
	/// <summary>
	/// A hardware device.
	/// </summary>
	public class HardwareDevice
	{
		public string Name = "";
		public string DescriptiveName = "";
		public string Driver = "";
		public string Manufacturer = "";
		public string Firmware = "";
	}

	/// <summary>
	/// A PC card modem.
	/// </summary>
	public class PCCardModem: HardwareDevice
	{
		public string Port = "";
		public string IMEINo = "";
	}
	#endregion

	#region Exceptions
	/// <summary>
	/// An error with its code.
	/// </summary>
	public class ZMException: Exception
	{
		public int Code;

		/// <summary>
		/// Creates the error.
		/// </summary>
		/// <param name="code">Code.</param>
		/// <param name="message">Message.</param>
		public ZMException(int code, string message) : this(code, message, null)
		{
		}

		/// <summary>
		/// Creates the error with its cause.
		/// </summary>
		/// <param name="code">Code.</param>
		/// <param name="message">Message.</param>
		/// <param name="inner">Inner.</param>
		public ZMException(int code, string message, Exception inner) : base(message, inner)
		{
			Code = code;
		}
	}

	/// <summary>
	/// A connection error.
	/// </summary>
	public class ConnectionException: ZMException
	{
		/// <summary>
		/// Creates the error.
		/// </summary>
		/// <param name="code">Code.</param>
		/// <param name="message">Message.</param>
		/// <param name="inner">Inner.</param>
		public ConnectionException(int code, string message, Exception inner) : base(code, message, inner)
		{
		}
	}
	#endregion

	#region Plugin
	/// <summary>
	/// Base of the device plug-ins.
	/// </summary>
	public abstract class DevicePlugin
	{
		protected bool isReady;
		protected bool enabled;
		protected bool isCriticalActRunning;
		protected HardwareDevice device;
		protected string profileName;
		protected Profile zmProfile;

		/// <summary>
		/// Creates the plug-in for the device.
		/// </summary>
		/// <param name="device">Device.</param>
		public DevicePlugin(HardwareDevice device)
		{
			this.device = device;
		}

		/// <summary>
		/// Occurs when [device initialized].
		/// </summary>
		public abstract event StateChangedDelegate DeviceInitialized;

		/// <summary>
		/// Opens the device.
		/// </summary>
		public abstract bool OpenDevice();

		/// <summary>
		/// Closes the device.
		/// </summary>
		public abstract bool CloseDevice();

		/// <summary>
		/// Pauses the device's processes.
		/// </summary>
		public abstract bool PauseProcess();

		/// <summary>
		/// Resumes the device's processes.
		/// </summary>
		public abstract bool ResumeProcess();

		/// <summary>
		/// Reads the device's identity again.
		/// </summary>
		public abstract void RefreshDeviceData();
	}
	#endregion

	#region Interfaces
	/// <summary>
	/// Data connections.
	/// </summary>
	public interface IConnection
	{
		CurrentConnectionInfo ConnectInfo { get; }
		event StateChangedDelegate ConnectionStateChanged;
		bool Connect(Profile profile);
		bool Disconnect();
		bool AbortConnection();
	}

	/// <summary>
	/// Choice of the operator.
	/// </summary>
	public interface INetworkSelection
	{
		Network[] ScanForNetworks();
		event StateChangedDelegate NetworkSelected;
		Network Selected { get; }
		NetworkSelectionMode ModeOfSelection { get; set; }
		bool SelectNetwork(Network newNetwork);
	}

	/// <summary>
	/// The radio.
	/// </summary>
	public interface IRadio
	{
		bool Enabled { get; set; }
	}

	/// <summary>
	/// The SIM and its credentials.
	/// </summary>
	public interface ISIM
	{
		SIMStateTypes SIMStatus { get; set; }
		event StateChangedDelegate SIMSecurityEventOccurred;
		bool EnableCredentials(bool enabled, string pinValue);
		bool EnterCredentials(string currentPINPUK, string newPIN);
		bool ChangeCredentials(string currentPIN, string newPIN);
	}

	/// <summary>
	/// Signal of a wireless network.
	/// </summary>
	public interface IWirelessNetworkState
	{
		event SignalStrengthDelegate SignalStrengthChanged;
	}

	/// <summary>
	/// State and traffic of the network.
	/// </summary>
	public interface INetworkState
	{
		event TrafficOccurredDelegate TrafficOccurred;
		NetworkStateType ActiveState { get; set; }
		event NetworkStateChangedDelegate NetworkStateChanged;
	}

	/// <summary>
	/// Switching between bearers.
	/// </summary>
	public interface ISwitchableNetwork
	{
		bool SwitchNetwork(NetworkType newNetworkType);
		NetworkType ActiveType { get; }
		event StateChangedDelegate NetworkSwitched;
	}

	/// <summary>
	/// Short messages.
	/// </summary>
	public interface ISMS
	{
		bool DeleteSMS(int index);
		SMSSettings Settings { get; set; }
		bool DeleteAllSMS(int index, SMSFlag flagValue);
		bool ConfigureSMS();
		SMSInfo ReadSMS(int index);
		int SendSMS(SMSInfo newMessage);
		int SendSMS(string newSMS);
		SMSInfo[] ReadAllSMS(SMSFlag flagValue);
		bool SupportsPDU { get; }
		event SMSArrivedDelegate SMSArrived;
	}

	/// <summary>
	/// Radio bands.
	/// </summary>
	public interface IBandSelection
	{
		BandsCollection SupportedBands { get; }
		Band ActiveBand { get; }
		bool SelectBand(Band newBand);
	}
	#endregion
}
