/*
 * Holds the asset scanner's helper routines and connectivity prechecks: an FTP reply check over
 * TCP, MAC string normalisation, DNS names confirmed by a forward lookup, cleanup and mapping of
 * OS and software strings, executable names taken from service command lines, and code-to-name
 * tables for memory and chassis types. The instance methods share state held by the partial class,
 * chiefly m_ipaddr, logger, precheckLogger, the WMI credentials, snmpCfg and m_miboids. Each of
 * the four prechecks returns a bool and reports its reason through an out string. Each one catches
 * its own exceptions, so a failing probe yields false instead of propagating. GetExeName first
 * tries a quick split on quotes, backslashes and spaces, and falls back to ParsExe when that
 * result is not a valid file name. Both methods wrap the name they return in double quotes.
 */
namespace dradaria.agent.module.asset
{
	using System;
	using System.IO;
	using System.Web.Services;
	using System.Text;
	using System.DirectoryServices;
	using System.Net;
	using System.Net.Sockets;
	using dradaria.agent.module.scripting.wmiquery;
	using dradaria.agent.module.asset.discovery;
	using Renci.SshNet;
	using dradaria.agent.probe;
	using dradaria.agent.framework.AssetDiscovery;
	using dradaria.agent.framework.wmi.common;
	using dradaria.agent.framework;
	using dradaria.agent.framework.util;
	using System.Linq;

	public partial class NAAssetScanner
	{
		/// <summary>
		/// Only port 21 has a check. Every other port is treated as available and returns true
		/// without any network traffic, so supporting another protocol means adding a case that
		/// calls its own test.
		/// </summary>
		private bool ValidateService(int port)
		{
			bool isSuccess = true;
			switch (port) {
				case 21:
				isSuccess = TestFTPService();
				break;
			}
			return isSuccess;
		}
		
		/// <summary>
		/// Builds a TcpDto for port 21 on the scanner's current address. Success needs the server's
		/// first reply to contain the validating string, and on success the quit command ending in
		/// CRLF is sent before the connection closes.
		/// </summary>
		private bool TestFTPService(){
			bool isSuccess = true;
			TcpDto dto = new TcpDto(m_ipaddr, 21);
			dto.quitCommand = "quit\r\n";
			dto.validatingString = "220";
			isSuccess = ConnectToService(dto);
			return isSuccess;
		}
		
		/// <summary>
		/// Connects, optionally reads one reply, checks it against dto.validatingString and, if it
		/// passes, writes dto.quitCommand. Any exception from connecting, reading or writing is
		/// logged and yields false. The finally block closes stream and client whichever way the
		/// method leaves.
		/// </summary>
		private bool ConnectToService(TcpDto dto) {
			bool isSuccess = false;
			NetworkStream stream = null;
			TcpClient client = null;
			int bufferSize = 4096;
			try {
				if (logger.IsDebugEnabled) {
					logger.Debug("Preparing to scan FTP service on: " + dto.targetUri);
				}
				client = new TcpClient();
				// Both timeouts are in milliseconds, so an unresponsive server can hold a read or
				// write for up to 30 seconds.
				client.ReceiveTimeout = 30000;
				client.SendTimeout = 30000;
				client.Connect(dto.targetUri, dto.port);
				stream = client.GetStream();
				String validatingString = dto.validatingString;
				String response = string.Empty;
				// The reply is read only when there is something to validate. A single Read of up
				// to 4096 bytes is taken, and only the text returned by that one call is checked
				// below.
				if (!string.IsNullOrEmpty(validatingString)) {
					byte[] data = new byte[bufferSize];
					int bytes = stream.Read(data, 0, data.Length);
					response = System.Text.Encoding.ASCII.GetString(data, 0, bytes);
				}				
				isSuccess = true;
				if (logger.IsDebugEnabled) {
					logger.Debug("Received: " + response);
				}
				// With an empty validating string, any successful connect counts as success.
				// Otherwise the result becomes whether the reply contains that string; for
				// example, a reply "220 ready" checked against "220" gives true.
				if(!string.IsNullOrEmpty(validatingString)) {
					isSuccess = false;
					if (response != null) {
						isSuccess = response.Contains(validatingString);
					}
				}
				if (isSuccess){
					String quitCommand = dto.quitCommand;
					// An empty quitCommand skips the write, and the socket is then simply closed
					// in the finally block.
					if (quitCommand.Length > 0) {
						byte[] data = System.Text.Encoding.ASCII.GetBytes(quitCommand);
						stream.Write(data, 0, data.Length);
					}
				}
			} catch (Exception ex) {
				if (logger.IsDebugEnabled) {
					logger.Debug("Exception: " + ex.Message);
				}
				isSuccess = false;
			} finally {
				if (stream != null) {
					stream.Close();
				}
				if (client != null) {
					client.Close();
				}
			}
			return isSuccess;
		}
		
		/// <summary>
		/// Accepts exactly 12 hex digits after trimming, in either case and with no separators, and
		/// rebuilds them as upper-case colon-separated pairs. Any other length or character returns
		/// false with parsedMac left empty. A null mac throws on Trim, and the catch turns that
		/// into false.
		/// </summary>
		public static bool TryParseMAC(string mac, out string parsedMac)
		{
			parsedMac = string.Empty;
			string strMac = string.Empty;
			
			try
			{
				mac = mac.Trim();
				if (mac.Length != 12)
					return false;
				
				string mac2 = mac.ToUpper();
				for (int i = 0; i < mac2.Length; i++)
				{
					char q = mac2[i];
					if (Char.IsDigit(q))
					{
						strMac += q;
					}
					else
					{
						switch (q)
						{
							case 'A':
							case 'B':
							case 'C':
							case 'D':
							case 'E':
							case 'F':
							strMac += q;
							break;
							default:
							return false;
						}
					}
					
					// A colon is appended whenever the built string reaches length 2, 5, 8, 11 or
					// 14, which is after every second digit except the last. For "aabbccddeeff"
					// the lengths step 2→3, 5→6, 8→9, 11→12 and 14→15, then end at 17, giving
					// "AA:BB:CC:DD:EE:FF".
					switch (strMac.Length)
					{
						case 2:
						case 5:
						case 8:
						case 11:
						case 14:
						strMac += ":";
						break;
					}
				}
				
				parsedMac = strMac;
				return true;
			}
			catch
			{
				return false;
			}
		}
		
		/// <summary>
		/// Does a reverse DNS lookup and accepts the host name, or failing that the first alias,
		/// only if CheckValidHost confirms it resolves back to the same address. When nothing is
		/// confirmed or DNS throws, the address text itself is returned. isIP then reports whether
		/// the returned string parses as an IP address, which is how callers tell a real name from
		/// this fallback.
		/// </summary>
		private string ResolveIP(IPAddress ipaddr, ref bool isIP)
        {
            String FQDNName = null;
            isIP = false;
            try
            {
	            
                IPHostEntry hostEntry = Dns.GetHostEntry(ipaddr);
                if (CheckValidHost(ipaddr, hostEntry.HostName)) FQDNName = hostEntry.HostName;
                else
                {
                    foreach (string alias in hostEntry.Aliases)
                    {
                        if (CheckValidHost(ipaddr, alias))
                        {
                            FQDNName = alias;
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
            	FQDNName = null;
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("DNS IP exception in ResolveIP, exception is {0}", e.ToString());
                }
            }
            // Both the exception path and the "no confirmed name" path end here, so the method
            // never returns null or empty.
            if (string.IsNullOrEmpty(FQDNName)) FQDNName = ipaddr.ToString();

            IPAddress temp;
            isIP = IPAddress.TryParse(FQDNName, out temp);
            return FQDNName.Trim();
        }

        /// <summary>
        /// Forward-confirms a name. Only names containing a dot are looked up, and true is returned
        /// when any address in that lookup equals ipAddr. Names without a dot, lookup failures and
        /// a null strHost (its Contains throws inside the try) all return false.
        /// </summary>
        private bool CheckValidHost(IPAddress ipAddr, string strHost)
        {
            try
            {
                if (strHost.Contains(".")) {
                    IPHostEntry hostEntry = Dns.GetHostEntry(strHost);
                    foreach (IPAddress i in hostEntry.AddressList)
                        if (ipAddr.Equals(i))
                            return true;
                }
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("DNS IP exception in CheckValidHost, exception is {0}", e.ToString());
                }
            }
            return false;
        }
		
		/// <summary>
		/// Returns false on the first character above 127. An empty string returns true, and
		/// character 127 itself counts as ASCII.
		/// </summary>
		private bool IsAsciiOnly(String strInput)
		{
			foreach (char c in strInput)
			{
				if (c > 127)
				{
					return false;
				}
			}
			return true;
		}
		
		/// <summary>
		/// Rewrites raw OS banners into display names using substring tests, and the first matching
		/// branch wins, so order matters. For example, the four specific "5.70.0x" checks must come
		/// before the bare "5.70" check, which would otherwise claim all of them. Strings matching
		/// no branch come back unchanged.
		/// </summary>
		private String MappingOS(String strRaw)
		{
			String strNew = strRaw;
			if (strRaw.Contains("Novell NetWare 5.70.05")){
				strNew = "Novell Netware 6.5 sp5";
			} else if (strRaw.Contains("Novell NetWare 5.70.04")){
				strNew = "Novell Netware 6.5 sp4";
			} else if (strRaw.Contains("Novell NetWare 5.70.03")){
				strNew = "Novell Netware 6.5 sp3";
			} else if (strRaw.Contains("Novell NetWare 5.70.02")){
				strNew = "Novell Netware 6.5 sp2";
			} else if (strRaw.Contains("Novell NetWare 5.70")){
				strNew = "Novell Netware 6.5 sp1";
			} else if (strRaw.Contains("Novell NetWare 5.60.02")){
				strNew = "Novell Netware 6.0 sp2";
			} else if (strRaw.Contains("Novell NetWare 5.60.03")){
				strNew = "Novell Netware 6.0 sp3";
			} else if (strRaw.Contains("Novell NetWare 5.60.05")){
				strNew = "Novell Netware 6.0 sp5";
			} else if (strRaw.Contains("Novell NetWare 5.00.10") 
			           && strRaw.Contains("July 10, 2002")){
				strNew = "Novell Netware 5.1 sp5";
			} else if (strRaw.Contains("Novell NetWare 5.00.10") 
			           && strRaw.Contains("December 9, 2003")){
				strNew = "Novell Netware 5.1 sp7";
			} else if (strRaw.Contains("Novell NetWare 5.00.11")){
				strNew = "Novell Netware 5.1 sp8";
			} else if (strRaw.Contains("Mac OS X")) {
				if (strRaw.Contains("10.4"))
					strNew = "Apple Mac OS X v10.4 Universal binary";
				else if (strRaw.Contains("10.5") && !strRaw.Contains(".10.5"))
				{
					if (strRaw.Contains("Server"))	
						strNew = "Apple Mac OS X v10.5 Server";
					else
						strNew = "Apple Mac OS X v10.5";
				}
			}
			// The Darwin kernel mapping runs only when no earlier branch changed the string, so a
			// banner already mapped above is never remapped. Each Darwin check is a plain
			// substring test, so the first match in this order decides the result.
			if (strNew == strRaw && strRaw.Contains("Darwin Kernel Version")) {
				if (strRaw.Contains("9.0"))
				{
					strNew = "Mac OS X v10.5";
				}
				else if (strRaw.Contains("10.0"))
				{
					strNew = "Mac OS X v10.6";
				}
				else if (strRaw.Contains("10.8"))
				{
					strNew = "Mac OS X v10.6.8";
				}
				else if (strRaw.Contains("11.0.0"))
				{
					strNew = "Mac OS X v10.7";
				}
				else if (strRaw.Contains("11.4.0"))
				{
					strNew = "Mac OS X v10.7.4";
				}
				else if (strRaw.Contains("11.4.2"))
				{
					strNew = "Mac OS X v10.7.5";
				}
				else if (strRaw.Contains("12.0.0"))
				{
					strNew = "OS X v10.8";
				}
				else if (strRaw.Contains("12.3.0"))
				{
					strNew = "OS X v10.8.2";
				}
				else if (strRaw.Contains("12.4.0"))
				{
					strNew = "OS X v10.8.4";
				}
				else if (strRaw.Contains("12.5.0"))
				{
					strNew = "OS X v10.8.5";
				}
				else if (strRaw.Contains("13.0.0"))
				{
					strNew = "OS X v10.9";
				}
			}
			return strNew;
		}

		/// <summary>
		/// Keeps only printable ASCII (codes 32 to 126), dropping control characters such as tab
		/// and newline as well as everything above 126. For example, "Caf", an accented e, a tab
		/// and "X" become "CafX".
		/// </summary>
		private string FilterAscii(string strInput)
		{
			return string.Join("", strInput.Where(ch => ch > 31 && ch < 127));
		}
		
		/// <summary>
		/// Drops every trademark sign and registered sign, keeping all other characters in their
		/// original order.
		/// </summary>
		private string RemoveRegisteredAndTMSymbols(string strInput)
		{
			string strOut = "";
			foreach (char c in strInput)
			{
				if (c != '\u2122' && c != '\u00ae')
				{
					strOut = strOut + c;
				}
			}
			return strOut;
		}
		
		/// <summary>
		/// Returns false only when the publisher matches "Microsoft" and the name matches one of
		/// four word pairs: Windows+HotFix, Windows+Update, Security+Update or Microsoft+HotFix.
		/// For any other publisher the result is true regardless of the name.
		/// </summary>
		private bool IsNotHotFix(string publisher, string strInput)
		{
			if (RegexCommand.Search(publisher, "Microsoft", true))
			{
				if (RegexCommand.Search(strInput, "Windows", true) && RegexCommand.Search(strInput, "HotFix", true))
				{
					return false;
				}
				if (RegexCommand.Search(strInput, "Windows", true) && RegexCommand.Search(strInput, "Update", true))
				{
					return false;
				}
				if (RegexCommand.Search(strInput, "Security", true) && RegexCommand.Search(strInput, "Update", true))
				{
					return false;
				}
				if (RegexCommand.Search(strInput, "Microsoft", true) && RegexCommand.Search(strInput, "HotFix", true))
				{
					return false;
				}
			}
			
			return true;
		}
		
		/// <summary>
        /// Parse full path of exe and return the exe name
        /// </summary>
        /// <param name="strFullPath">full path</param>
        /// <returns>name of the exe</returns>
        public static string GetExeName(string strFullPath, dradaria.agent.framework.IAgentLog m_logger)
        {
            // Returns the executable name wrapped in double quotes, or ParsExe's result when the
            // quick split gives an invalid file name. Null or empty input returns an empty string.
            string strExeName = "";
            if (string.IsNullOrEmpty(strFullPath)) return string.Empty;
            // Quoted path: the name lies between the last backslash before the closing quote and
            // that quote. For "C:\Program Files\App\app.exe" -x (with its quotes), the closing
            // quote is at 29 and the last backslash before it at 21. The length is 29-21-1 = 7,
            // giving app.exe.
            if (strFullPath.IndexOf('\"') == 0)
            {
                int iEndIndex = strFullPath.IndexOf('\"', 1);
                // Without a closing quote, the end is taken as the string's length, so the
                // backslash search starts from the last character.
                if (-1 == iEndIndex) iEndIndex = strFullPath.Length;//weird case

                int iLastIndex = strFullPath.LastIndexOf('\\', iEndIndex - 1);
                iLastIndex = (-1 == iLastIndex) ? 0 : iLastIndex;

                int iExeNameLength = (iEndIndex - iLastIndex) - 1;
                // A length of 0 or 1 falls back to the text from the start through the closing
                // quote. That text still holds the opening quote, an invalid file-name character
                // on Windows, so the check below sends such input on to ParsExe.
                if (1 < iExeNameLength)
                {
                    strExeName = strFullPath.Substring(iLastIndex + 1, iExeNameLength);
                }
                else
                {
                    strExeName = strFullPath.Substring(0,(iEndIndex+1));
                }
                if (IsValidfilename(strExeName, m_logger))
                {
                    strExeName = '\"' + strExeName + '\"';
                }
                else
                {
                    strExeName = ParsExe(strFullPath, m_logger);
                }
            }
            else
            {
                // Unquoted path: the name runs from after the last backslash anywhere in the
                // string, arguments included, up to the next space or the end. For
                // C:\Tools\run.exe -v the backslash is at 8 and the space at 16, so the length is
                // 16-8-1 = 7, giving run.exe. With no backslash at all, iLastIndex is -1 and the
                // name starts at 0.
                int iLastIndex = strFullPath.LastIndexOf('\\');

                int iEndIndex = strFullPath.IndexOf(' ', iLastIndex + 1); //Cater case for no .exe in file path eg SunJavaUpdateSched without space due to special case of 8.3 name
                iEndIndex = (-1 == iEndIndex) ? strFullPath.Length : iEndIndex;

                int iExeNameLength = (iEndIndex - iLastIndex) - 1;
                if (1 < iExeNameLength)
                {
                    strExeName = strFullPath.Substring(iLastIndex + 1, iExeNameLength);
                }
                else
                {
                    // A name of 0 or 1 characters keeps the whole input, which is then validated
                    // as a whole.
                    strExeName = strFullPath;
                }
                if (IsValidfilename(strExeName, m_logger))
                {
                    strExeName = '\"' + strExeName + '\"';
                }
                else
                {
                    strExeName = ParsExe(strFullPath, m_logger);
                }
            }
            return strExeName;
        }

        /// <summary>
        /// True only for a non-empty string containing none of Path.GetInvalidFileNameChars, so any
        /// backslash, colon or double quote fails it. Null and empty are logged and return false.
        /// </summary>
        public static bool IsValidfilename(string filename, dradaria.agent.framework.IAgentLog m_logger)
        {
            m_logger.DebugFormat("IsValidfilename filename [{0}]", filename);
            if (!string.IsNullOrEmpty(filename))
            {
                if (filename.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) != -1)
                {
                    m_logger.DebugFormat("filename [{0}] contains invalid chars", filename);
                    return false;
                }
            }
            else
            {
                m_logger.DebugFormat("filename [{0}] contains invalid chars", filename);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fallback extractor: finds the first .exe, else .sys, else .bat (case-insensitive, in
        /// that priority regardless of position). It then takes the text after the last invalid
        /// file-name character before the match, through the extension. Returns the quoted name, or
        /// an empty string for empty input, for a name failing IsValidfilename, or on any
        /// exception.
        /// </summary>
        public static string ParsExe(string strFullPath, dradaria.agent.framework.IAgentLog m_logger)
        {
            try
            {
                //example with exe """c:\program files\common files\.netFramework\v2.0.50727\Temp\{B0AE61B4-33EC-46A2-AACB-12AB84BB077E}.tmp\System.Data.SQLite.DLL""-s -r -as -sp"[INSTALLDIR]SQLiteManager\plugins" PN=SQLITE LAUNCH=1 LANGID=1033 LANGID=1033

                if (!string.IsNullOrEmpty(strFullPath))
                {
                    string fileName = "";
                    int exeIndex = strFullPath.IndexOf(".exe", System.StringComparison.OrdinalIgnoreCase);
                    int sysIndex = strFullPath.IndexOf(".sys", System.StringComparison.OrdinalIgnoreCase);
                    int batIndex = strFullPath.IndexOf(".bat", System.StringComparison.OrdinalIgnoreCase);

                    if (-1!=exeIndex)
                    {
                        // For "C:\a\b.exe" -x, the prefix through .exe still has its opening
                        // quote, and its last invalid character is the backslash before b. Then
                        // len = exeIndex+4-index-1 covers exactly b.exe.
                        string sSub = strFullPath.Substring(0, exeIndex + 4);
                        int index = sSub.LastIndexOfAny(System.IO.Path.GetInvalidFileNameChars());
                        if (index >= 0)
                        {
                            int len = ((exeIndex + 4) - index) - 1;
                            fileName = strFullPath.Substring(index + 1, len);
                        }
                        else { fileName = strFullPath.Substring(0, exeIndex + 4); }
                    }
                    else if (-1 != sysIndex)
                    {
                        string sSub = strFullPath.Substring(0, sysIndex + 4);
                        int index = sSub.LastIndexOfAny(System.IO.Path.GetInvalidFileNameChars());
                        if (index >= 0)
                        {
                            int len = ((sysIndex + 4) - index) - 1;
                            fileName = strFullPath.Substring(index + 1, len);
                        }
                        else { fileName = strFullPath.Substring(0, sysIndex + 4); }
                    }
                    else if (-1 != batIndex)
                    {
                        string sSub = strFullPath.Substring(0, batIndex + 4);
                        int index = sSub.LastIndexOfAny(System.IO.Path.GetInvalidFileNameChars());
                        if (index >= 0)
                        {
                            int len = ((batIndex + 4) - index) - 1;
                            fileName = strFullPath.Substring(index + 1, len);
                        }
                        else { fileName = strFullPath.Substring(0, batIndex + 4); }
                    }
                    else
                    {
                        m_logger.WarnFormat("ParsExe service exeutable is not .exe or .sys [{0}]", strFullPath);
                        // With no known extension and a quote present, the name starts after the
                        // last invalid character before the final quote and stops one character
                        // short of the end. For "C:\x\tool" (11 characters with its quotes), the
                        // backslash is at 5 and len = 11-1-5-1 = 4, giving tool.
                        if (strFullPath.Contains("\""))
                        {
                            string sSub = strFullPath.Substring(0, strFullPath.LastIndexOf("\"", StringComparison.InvariantCulture));
                            int index = sSub.LastIndexOfAny(System.IO.Path.GetInvalidFileNameChars());
                            if (index >= 0)
                            {
                                int len = (strFullPath.Length - 1) - index - 1;
                                fileName = strFullPath.Substring(index + 1, len);
                            }
                            else { fileName = strFullPath.Substring(0, strFullPath.Length - 1); }
                        }
                        else
                        {
                            // With no quote, the name is everything after the last invalid
                            // character, or the whole input when there is none.
                            int index = strFullPath.LastIndexOfAny(System.IO.Path.GetInvalidFileNameChars());
                            if (index >= 0)
                            {
                                int len = strFullPath.Length - index - 1;
                                fileName = strFullPath.Substring(index + 1, len);
                            }
                            else { fileName = strFullPath; }
                        }
                    }

                    // The validity check logs to the class logger, while this method's own results
                    // go to m_logger.
                    if (IsValidfilename(fileName, logger))
                    {
                        fileName = '\"' + fileName + '\"';
                        m_logger.DebugFormat("ParsExe IsValidExeName returned [true] returning [{0}]", fileName);
                        return fileName;
                    }
                    else
                    {
                        m_logger.WarnFormat("ParsExe IsValidExeName for [{0}] after parse [{1}] returned [false] returning Empty", strFullPath, fileName);
                        return string.Empty;
                    }
                }
                else
                {
                    m_logger.WarnFormat("strFullPath is Empty");
                    return string.Empty;
                }
            }
            catch (Exception e)
            {
                m_logger.ErrorFormat("Exception parsing [{0}] exception is {1}", strFullPath, e);
                return string.Empty;
            }
        }

        /// <summary>
        /// Calls NASafeInvoke.GetRealMacNEW with the address's text form and logs the returned code
        /// in hex. strMac is filled by that call and ret is passed back as is. There is no
        /// exception handling here, so a throw reaches GetRealMAC.
        /// </summary>
        private bool ThrowIfNotPresent_GetRealMacNEW(IPAddress ipaddr, ref String strMac, IAgentLog logger)
        {
            bool ret = false;
            string ipStr = ipaddr.ToString();
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("ThrowIfNotPresent_GetRealMacNEW(NASafeInvoke): in IP:{0}", ipStr);
            }
            uint ExceptionCode = 0;
            ret = NASafeInvoke.GetRealMacNEW(ipStr, ref strMac, ref ExceptionCode, logger);
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("ThrowIfNotPresent_GetRealMacNEW(NASafeInvoke): out IP:{0} mac:{1} except:{2:x} ret:{3}", ipStr, strMac, ExceptionCode, ret);
            }
            return ret;
        }

        /// <summary>
        /// Tries the NASafeInvoke path first and calls NAWinHelper.GetRealMAC only if that throws;
        /// a plain false from the first path does not trigger the fallback. If both throw, false is
        /// returned and strMac keeps whatever value it held.
        /// </summary>
        private bool GetRealMAC(IPAddress ipAddress, ref String strMac)
        {
            bool isSucceed = false;

            try
            {
                // get MAC address
                isSucceed = ThrowIfNotPresent_GetRealMacNEW(ipAddress, ref strMac, logger);
            }
            catch (System.Exception ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("GetRealMAC: GetRealMacNEW unavailable: {0}", ex.Message);
                }
                try
                {
                    // get MAC address
                    isSucceed = NAWinHelper.GetRealMAC(ipAddress, ref strMac);
                }
                catch (System.Exception ex2)
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat("GetRealMAC: GetRealMAC exception: {0}", ex2.Message);
                    }
                }
            }
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("GetRealMAC: mac:{0} ret:{1}", strMac, isSucceed);
            }

            return isSucceed;
        }
		
		private string FormateOSName(String caption)
		{
			// filter O/S code to remove registered symbol and trademark symbol
			return RemoveRegisteredAndTMSymbols(caption);
		}
		
		/// <summary>
		/// Splits a comma-separated address list, skipping empty entries and trimming each one.
		/// Returns the first name that ResolveIP confirmed (isIP false), or null when no entry
		/// resolves to a name or the list is empty. A malformed entry makes IPAddress.Parse throw
		/// out of this method.
		/// </summary>
		private String ResolveIPs(String ipString)
		{
			// convert IPs(may be more than one) to hostname string
			String firstFQDN = null;
			String[] ips = ipString.Split(new Char [] {','}, StringSplitOptions.RemoveEmptyEntries);
			bool isIP = false;
			foreach (String oneIP in ips)
			{
				isIP = false;
				firstFQDN = ResolveIP(System.Net.IPAddress.Parse(oneIP.Trim()), ref isIP);
				// if find dns return immediately else try the next ip
				if (!isIP)
				{
					return firstFQDN;
				}
			}
			return null;
		}
		
		/// <summary>
		/// Reads a fixed-position timestamp: the year from characters 0-3, then month, day, hour,
		/// minute and second as two digits each, up to character 13. Anything after that is
		/// ignored. Shorter input throws from Substring, and out-of-range fields throw from the
		/// DateTime constructor.
		/// </summary>
		private DateTime ConvertTime(String strTime)
		{
			// not parse delta
			int iyear, imonth, iday, ihour, imin, isec;
			iyear = Convert.ToInt32(strTime.Substring(0, 4));
			imonth = Convert.ToInt32(strTime.Substring(4, 2));
			iday = Convert.ToInt32(strTime.Substring(6, 2));
			ihour = Convert.ToInt32(strTime.Substring(8, 2));
			imin = Convert.ToInt32(strTime.Substring(10, 2));
			isec = Convert.ToInt32(strTime.Substring(12, 2));
			return new DateTime(iyear, imonth, iday, ihour, imin, isec);
		}
		
		/// <summary>
		/// Drops every comma-separated entry that contains a colon and rejoins the rest with
		/// commas; for example, "a,b:c,d" gives "a,d". Entries are not trimmed, and if all are
		/// dropped an empty string comes back.
		/// </summary>
		private String FilterIPv6(String ips)
		{
			String ret = "";
			String[] ipArray = ips.Split(',');
			
			foreach (String item in ipArray)
			{
				if (item.IndexOf(':') == -1) {
					ret = ret + item + ',';
				}
			}
			
			// Removes the trailing comma that the loop leaves after the last kept entry.
			if (ret.Length == 0) return ret;
			return ret.Substring(0, ret.Length - 1);
		}
		
		/// <summary>
		/// Rounds input to the nearest multiple of unit using decimal.Round's default
		/// midpoint-to-even rule. For example, "1536" with unit 1024 gives 1.5 → 2 → "2048", and
		/// "2560" gives 2.5 → 2 → "2048" as well. Non-numeric input throws from int.Parse, and a
		/// unit of 0 throws on the division.
		/// </summary>
		private String RoundNumber(String input, int unit)
		{
			int i = int.Parse(input);			
			return ((int)decimal.Round((decimal)i / (decimal)unit, 0) * unit).ToString();
		}
		
		/// <summary>
		/// Maps a numeric type code given as text to a name. Null, empty, "23" and any other
		/// unlisted code return "Unknown".
		/// </summary>
		String GetMemoryType(String input)
		{
			String memoryType = "Unknown";			
			if (String.IsNullOrEmpty(input)) return memoryType;
			switch (input) {
				case "1":
					memoryType = "Other";
				break;
				case "2":
					memoryType = "DRAM";
				break;
				case "3":
					memoryType = "Synchronous DRAM";
				break;
				case "4":
					memoryType = "Cache DRAM";
				break;
				case "5":
					memoryType = "EDO";
				break;
				case "6":
					memoryType = "EDRAM";
				break;
				case "7":
					memoryType = "VRAM";
				break;
				case "8":
					memoryType = "SRAM";
				break;
				case "9":
					memoryType = "RAM";
				break;
				case "10":
					memoryType = "ROM";
				break;
				case "11":
					memoryType = "Flash";
				break;
				case "12":
					memoryType = "EEPROM";
				break;
				case "13":
					memoryType = "FEPROM";
				break;
				case "14":
					memoryType = "EPROM";
				break;
				case "15":
					memoryType = "CDRAM";
				break;
				case "16":
					memoryType = "3DRAM";
				break;
				case "17":
					memoryType = "SDRAM";
				break;
				case "18":
					memoryType = "SGRAM";
				break;
				case "19":
					memoryType = "RDRAM";
				break;
				case "20":
					memoryType = "DDR";
				break;
				case "21":
					memoryType = "DDR-2";
				break;
				case "22":
					memoryType = "DDR2 FB-DIMM";
				break;
				case "24":
					memoryType = "DDR3";
				break;
				case "25":
					memoryType = "FBD2";
				break;
				case "26":
					memoryType = "DDR4";
				break;
				case "27":
					memoryType = "LPDDR";
				break;
				case "28":
					memoryType = "LPDDR2";
				break;
				case "29":
					memoryType = "LPDDR3";
				break;
				case "30":
					memoryType = "LPDDR4";
				break;
				case "31":
					memoryType = "Logical Non-volatile device";
				break;
				case "32":
					memoryType = "HBM";
				break;
				case "33":
					memoryType = "HBM2";
				break;
			}
			return memoryType;
		}
		
		/// <summary>
		/// The same kind of lookup for chassis codes. Code "2", null, empty and every code outside
		/// 1-36 give "Unknown".
		/// </summary>
		private String GetChassisName(String input) {
			String chassisName = "Unknown";
			if (String.IsNullOrEmpty(input)) return chassisName;
			switch (input) {
				case "1":
					chassisName = "Other";
				break;
				case "2":
					chassisName = "Unknown";
				break;
				case "3":
					chassisName = "Desktop";
				break;
				case "4":
					chassisName = "Low Profile Desktop";
				break;
				case "5":
					chassisName = "Pizza Box";
				break;
				case "6":
					chassisName = "Mini Tower";
				break;
				case "7":
					chassisName = "Tower";
				break;
				case "8":
					chassisName = "Portable";
				break;
				case "9":
					chassisName = "Laptop";
				break;
				case "10":
					chassisName = "Notebook";
				break;
				case "11":
					chassisName = "Handheld";
				break;
				case "12":
					chassisName = "Docking Station";
				break;
				case "13":
					chassisName = "All-in-One";
				break;
				case "14":
					chassisName = "Sub-Notebook";
				break;
				case "15":
					chassisName = "Space Saving";
				break;
				case "16":
					chassisName = "Lunch Box";
				break;
				case "17":
					chassisName = "Main System Chassis";
				break;
				case "18":
					chassisName = "Expansion Chassis";
				break;
				case "19":
					chassisName = "Sub-Chassis";
				break;
				case "20":
					chassisName = "Bus Expansion Chassis";
				break;
				case "21":
					chassisName = "Peripheral Chassis";
				break;
				case "22":
					chassisName = "Storage Chassis";
				break;
				case "23":
					chassisName = "Rack Mount Chassis";
				break;
				case "24":
					chassisName = "Sealed-case PC";
				break;
				case "25":
					chassisName = "Multi-system chassis";
				break;
				case "26":
					chassisName = "Compact PCI";
				break;
				case "27":
					chassisName = "Advanced TCA";
				break;
				case "28":
					chassisName = "Blade";
				break;
				case "29":
					chassisName = "Blade Enclosure";
				break;
				case "30":
					chassisName = "Tablet";
				break;
				case "31":
					chassisName = "Convertible";
				break;
				case "32":
					chassisName = "Detachable";
				break;
				case "33":
					chassisName = "IoT Gateway";
				break;
				case "34":
					chassisName = "Embedded PC";
				break;
				case "35":
					chassisName = "Mini PC";
				break;
				case "36":
					chassisName = "Stick PC";
				break;
				default:
					chassisName = "Unknown";
				break;
			}
			
			return chassisName;
		}
		#region precheck
		/// <summary>
		/// Two-stage check against m_ipaddr: first a TCP probe of port 135, then, only if that
		/// answers, a WMI query test using the stored credentials. The out message gathers ";
		/// "-terminated stage results followed by the query test's own text. After an exception it
		/// holds only the exception message.
		/// </summary>
		public bool WMIPrecheck(out String precheckWMIErrorMsg)
		{
			try
			{
				NAPortProbe naPortProbe = new NAPortProbe();
				if (precheckLogger.IsDebugEnabled)
				{
					precheckLogger.DebugFormat("WMIPrecheck: Testing WMI port for ip: {0}", m_ipaddr);
				}
				
				if (naPortProbe.TCPScan(m_ipaddr, 135))
				{
					if (precheckLogger.IsDebugEnabled)
					{
						precheckLogger.DebugFormat("WMIPrecheck: WMI port is accessible for ip: {0}", m_ipaddr);
					}
					
					// Plain assignment rather than += starts the message fresh on each call.
					precheckWMIErrorMsg = "WMI port " + 135 + " accessible; ";
					
					NAWmiProbe naWmiProbe = new NAWmiProbe(true);
					WMIConnection proxy = new WMIConnection();
					proxy.UserName = m_wmiUserName;
					proxy.Password = m_wmiPassword;
					proxy.HostName = m_ipaddr.ToString();
					string wmiQueryErrorMessage = String.Empty;
					if (naWmiProbe.WMIQueryPrecheck(proxy, m_ipaddr, precheckLogger, ref wmiQueryErrorMessage))
					{
						if (precheckLogger.IsDebugEnabled)
						{
							precheckLogger.DebugFormat("WMIPrecheck: WMI queries are accessible for ip: {0}", m_ipaddr);
						}
						precheckWMIErrorMsg += "WMI queries accessible; ";
						precheckWMIErrorMsg += wmiQueryErrorMessage;
						return true;
					}
					else
					{
						if (precheckLogger.IsDebugEnabled)
						{
							precheckLogger.DebugFormat("WMIPrecheck: WMI queries not accessible for ip: {0}", m_ipaddr);
						}
						precheckWMIErrorMsg += "WMI queries not accessible; ";
						precheckWMIErrorMsg += wmiQueryErrorMessage;
						return false;
					}
				}
				else
				{
					if (precheckLogger.IsDebugEnabled)
					{
						precheckLogger.DebugFormat("WMIPrecheck: WMI port is not accessible for ip: {0}", m_ipaddr);
					}
					precheckWMIErrorMsg = "WMI port " + 135 + " not accessible; ";
					return false;
				}
			}
			catch (Exception ex)
			{
				if (precheckLogger.IsDebugEnabled)
				{	
					precheckLogger.DebugFormat("WMIPrecheck exception: {0}", ex.Message);
				}
				precheckWMIErrorMsg = ex.Message;
				return false;
			}
		}
        
		/// <summary>
		/// Runs the registry precheck through a WMI connection with the same credentials, without
		/// the port probe that WMIPrecheck does first. The message comes entirely from
		/// RegistryQueryPrecheck, or from the exception.
		/// </summary>
		public bool RegQueryPrecheck(out String precheckRegQueryErrorMsg)
		{
			try
			{
				NAWmiProbe naWmiProbe = new NAWmiProbe(true);
				WMIConnection proxy = new WMIConnection();
				proxy.UserName = m_wmiUserName;
				proxy.Password = m_wmiPassword;
				proxy.HostName = m_ipaddr.ToString();
				
				if (precheckLogger.IsDebugEnabled)
				{
					precheckLogger.DebugFormat("RegQueryPrecheck: Testing registry query for ip: {0}", m_ipaddr);
				}
				
				if (naWmiProbe.RegistryQueryPrecheck(proxy, m_ipaddr, precheckLogger, out precheckRegQueryErrorMsg))
				{
					if (precheckLogger.IsDebugEnabled)
					{
						precheckLogger.DebugFormat("RegQueryPrecheck: Registry queries are accessible for ip: {0}", m_ipaddr);
					}
					return true;
				}
				else
				{
					if (precheckLogger.IsDebugEnabled)
					{
						precheckLogger.DebugFormat("RegQueryPrecheck: Registry queries are not accessible for ip: {0}", m_ipaddr);
					}
					return false;
				}
			}
			catch (Exception ex)
			{
				if (precheckLogger.IsDebugEnabled)
				{
					precheckLogger.DebugFormat("RegQueryPrecheck exception: {0}", ex.Message);
				}
				precheckRegQueryErrorMsg = ex.Message;
				return false;
			}
		}
        
		public bool NetBiosPrecheck(out String precheckNetBiosErrorMsg)
		{
			// Assigned up front so the out parameter is set on every path. An exception is only
			// logged, so unlike WMIPrecheck the message is not set to the exception text.
			precheckNetBiosErrorMsg = String.Empty;
			try
			{
				if (precheckLogger.IsDebugEnabled)
				{
					precheckLogger.DebugFormat("Testing NetBios for ip: {0}", m_ipaddr);
				}
				NANetBIOSProbe netBIOSProbe = new NANetBIOSProbe();
				if (netBIOSProbe.PrecheckScan(m_ipaddr, out precheckNetBiosErrorMsg))
				{
					if (precheckLogger.IsDebugEnabled)
					{
						precheckLogger.DebugFormat("NetBios is accessible for ip: {0}", m_ipaddr);
					}
					return true;
				}
				else
				{
					if (precheckLogger.IsDebugEnabled)
					{
						precheckLogger.DebugFormat("Netbios is not accessible for ip: {0}", m_ipaddr);
					}
					return false;
				}
			}
			catch (Exception ex)
			{
				if (precheckLogger.IsDebugEnabled)
				{
					precheckLogger.DebugFormat("NetBiosPrecheck exception: {0}", ex.Message);
				}
				return false;
			}
		}
		
		public bool SNMPPrecheck(out String precheckSNMPErrorMsg)
		{
			precheckSNMPErrorMsg = String.Empty;
			try
			{
				if (precheckLogger.IsDebugEnabled)
				{
					precheckLogger.DebugFormat("Testing SNMP port for ip: {0}", m_ipaddr);
				}
				// The probe is built from the scanner's address, snmpCfg and m_miboids. As in
				// NetBiosPrecheck, an exception gives false without putting its text into the
				// message.
				NASnmpProbe naSnmpProbe = new NASnmpProbe(m_ipaddr, snmpCfg, m_miboids);
				if (naSnmpProbe.PrecheckInitialTest(out precheckSNMPErrorMsg))
				{
					if (precheckLogger.IsDebugEnabled)
					{
						precheckLogger.DebugFormat("SNMP port is accessible for ip: {0}", m_ipaddr);
					}
					return true;
				}
				else
				{
					if (precheckLogger.IsDebugEnabled)
					{
						precheckLogger.DebugFormat("SNMP port is not accessible for ip: {0}", m_ipaddr);
					}
					return false;
				}
			}
			catch (Exception ex)
			{
				if (precheckLogger.IsDebugEnabled)
				{
					precheckLogger.DebugFormat("SNMPPrecheck exception: {0}", ex.Message);
				}
				return false;
			}
		}
		#endregion
	}
}
