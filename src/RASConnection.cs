using System;
using System.Runtime.InteropServices;
using System.Threading;
using ClientInterfaces;

namespace CyreZo
{
	/// <summary>
	/// A dial-up connection through Windows' remote access service (rasapi32).
	/// </summary>
	public class RASConnection: IDisposable
	{
		#region RAS Declarations
		private const int RASP_PppIp = 0x8021;
		private const int ERROR_INVALID_HANDLE = 6;

		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
		private struct RASDIALPARAMS
		{
			public int dwSize;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=257)] public string szEntryName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=129)] public string szPhoneNumber;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=129)] public string szCallbackNumber;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=257)] public string szUserName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=257)] public string szPassword;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=16)] public string szDomain;
			public int dwSubEntry;
			public IntPtr dwCallbackId;
		}

		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
		private struct RASCONNSTATUS
		{
			public int dwSize;
			public int rasconnstate;
			public int dwError;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=17)] public string szDeviceType;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=129)] public string szDeviceName;
		}

		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
		private struct RASPPPIP
		{
			public int dwSize;
			public int dwError;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=16)] public string szIpAddress;
		}

		[DllImport("rasapi32.dll", CharSet=CharSet.Ansi)]
		private static extern int RasDial(IntPtr dialExtensions, string phonebook, ref RASDIALPARAMS dialParams, int notifierType, IntPtr notifier, ref IntPtr rasConn);

		[DllImport("rasapi32.dll", CharSet=CharSet.Ansi)]
		private static extern int RasHangUp(IntPtr rasConn);

		[DllImport("rasapi32.dll", CharSet=CharSet.Ansi)]
		private static extern int RasGetConnectStatus(IntPtr rasConn, ref RASCONNSTATUS status);

		[DllImport("rasapi32.dll", CharSet=CharSet.Ansi)]
		private static extern int RasGetProjectionInfo(IntPtr rasConn, int projection, ref RASPPPIP projectionInfo, ref int size);

		// RAS_STATS is fifteen DWORDs: dwSize, dwBytesXmited, dwBytesRcved, then counters of
		// frames, errors, compression, speed and duration.
		[DllImport("rasapi32.dll")]
		private static extern int RasGetConnectionStatistics(IntPtr rasConn, [In, Out] int[] stats);
		#endregion

		#region Variables
		private BugsHandler.BugsHandler bugHandler = new BugsHandler.BugsHandler();
		private IntPtr hRasConn = IntPtr.Zero;
		private Timer trafficTimer;
		private int sentBytes;
		private int receivedBytes;
		#endregion

		/// <summary>
		/// Occurs every second in which bytes crossed the connection.
		/// </summary>
		public event TrafficOccurredDelegate TrafficOccurred;

		/// <summary>
		/// Dials the phonebook entry and waits until it is connected.
		/// </summary>
		/// <param name="entryName">Phonebook entry.</param>
		/// <param name="dialup">Number to dial.</param>
		/// <param name="credentials">Credentials.</param>
		public void ConnectSync(string entryName, DialupInformation dialup, UserCredentials credentials)
		{
			RASDIALPARAMS dialParams = new RASDIALPARAMS();
			dialParams.dwSize = Marshal.SizeOf(typeof(RASDIALPARAMS));
			dialParams.szEntryName = entryName;
			dialParams.szPhoneNumber = dialup.PhoneNumber;
			dialParams.szUserName = credentials.UserName;
			dialParams.szPassword = credentials.Password;

			IntPtr rasConn = IntPtr.Zero;
			// No notifier: RasDial returns once the connection is up or has failed.
			int result = RasDial(IntPtr.Zero, null, ref dialParams, 0, IntPtr.Zero, ref rasConn);
			if (result != 0)
			{
				if (rasConn != IntPtr.Zero)
					RasHangUp(rasConn);
				throw new Exception("RasDial failed with RAS error " + result.ToString() + ".");
			}

			hRasConn = rasConn;
			sentBytes = receivedBytes = 0;
			trafficTimer = new Timer(new TimerCallback(readStatistics), null, 1000, 1000);
		}

		/// <summary>
		/// Gets the IP address of the connection.
		/// </summary>
		/// <param name="ipAddress">Set to the address where the connection has one.</param>
		public void GetConnectionInfo(ref string ipAddress)
		{
			RASPPPIP projection = new RASPPPIP();
			int size = projection.dwSize = Marshal.SizeOf(typeof(RASPPPIP));
			if (RasGetProjectionInfo(hRasConn, RASP_PppIp, ref projection, ref size) == 0 && projection.dwError == 0)
				ipAddress = projection.szIpAddress;
		}

		/// <summary>
		/// Hangs up.
		/// </summary>
		/// <param name="wait">If set to <c>true</c> waits until the connection is gone.</param>
		public void Disconnect(bool wait)
		{
			if (trafficTimer != null)
			{
				trafficTimer.Dispose();
				trafficTimer = null;
			}
			if (hRasConn == IntPtr.Zero)
				return;

			RasHangUp(hRasConn);
			if (wait == true)
			{
				RASCONNSTATUS status = new RASCONNSTATUS();
				status.dwSize = Marshal.SizeOf(typeof(RASCONNSTATUS));
				while (RasGetConnectStatus(hRasConn, ref status) != ERROR_INVALID_HANDLE)
					Thread.Sleep(50);
			}
			hRasConn = IntPtr.Zero;
		}

		/// <summary>
		/// Hangs up where connected.
		/// </summary>
		public void Dispose()
		{
			Disconnect(true);
		}

		/// <summary>
		/// Reads the statistics and reports the traffic when the counts changed.
		/// </summary>
		private void readStatistics(object state)
		{
			try
			{
				int[] stats = new int[15];
				stats[0] = stats.Length * 4;
				if (RasGetConnectionStatistics(hRasConn, stats) == 0 && (stats[1] != sentBytes || stats[2] != receivedBytes))
				{
					sentBytes = stats[1];
					receivedBytes = stats[2];
					// The plug-in's handler reports the current network type in place of this one.
					if (TrafficOccurred != null)
						TrafficOccurred(NetworkType.GPRS, sentBytes, receivedBytes);
				}
			}
			catch (Exception ex)
			{
				bugHandler.Log(ex, "CyreZo");
			}
		}
	}
}
