using System;
using System.Net;
using System.Collections;
using System.Text.RegularExpressions;
using dradaria.agent.framework.util;
using dradaria.agent.framework;

namespace dradaria.agent.module.asset {
	public class NAIPParser {

        private const Char DOT_DELIM = '.';
        private const Char RANGE_DELIM = '-';
	    private const Char SEQUENCE_DELIM = ',';
	    private static readonly AgentLog Logger = new AgentLog (log4net.LogManager.GetLogger(typeof(NAIPParser)));

        public NAIPParser() {
            if ( Logger.IsDebugEnabled ) {
                Logger.Debug("NAIPParser ctor");
            }
        }

        public bool Parse (String ipString, String netmask, out ArrayList ipList) {
            IPAddress newip;
            byte[] iparray       = new byte[4];
            int     end          = 0;
            bool    useNetmask   = false;
            UInt32  uintNetmask  = 0;
            UInt32  uintIp       = 0;
            UInt32  uintIpBegin  = 0;

            IPAddress netmaskAsIpaddr;
            Regex r;
            MatchCollection matches;
            bool ret = false;

            ipList = new ArrayList();
            
            if ( Logger.IsDebugEnabled ) {
			    Logger.DebugFormat("Start parsing IP {0}, netmask {1}", ipString, ( netmask == null ? "null" : netmask ) );
            }			

            try {
                r  = new Regex (VALIDIPRULE);
                
                if ( netmask != null ) { 
                    // An integer 0 to 32 is a prefix length; otherwise the string must parse as an
                    // address, and anything else returns false before the IP is examined.
                    if ( UInt32.TryParse( netmask, out uintNetmask ) && uintNetmask <= 32 )  {
                        if ( Logger.IsDebugEnabled ) {
                            Logger.DebugFormat("Parse: netmask({0}) is a valid CIDR netmask", uintNetmask );
                        }
                        useNetmask = true;
                        uintNetmask = ~((UInt32)Math.Pow( 2, 32 - uintNetmask ) - 1);
                    } else if ( IPAddress.TryParse( netmask, out netmaskAsIpaddr ) )  {
                        if ( Logger.IsDebugEnabled ) {
                            Logger.DebugFormat("Parse: netmask({0}) is a valid netmask", netmaskAsIpaddr );                    
                        }
                        useNetmask = true;
                        uintNetmask = ConvertToMask( netmaskAsIpaddr );
                    } else {
                        if ( Logger.IsDebugEnabled ) {
                            Logger.DebugFormat("Parse: netmask({0}) is not valid", netmask );
                        }
                        return false; // invalid netmask
                    }
                }


                // VALIDIPRULE is anchored at both ends, so there is at most one match and the
                // foreach below runs once.
                matches = r.Matches (ipString);
                if (matches.Count == 0 ) {
                    try {
                        // Falls back to the first DNS address; if that is not dotted IPv4, or the
                        // lookup throws, matches stays empty and Parse returns false.
                        matches = r.Matches( Dns.GetHostAddresses(ipString)[0].ToString() );
                    } catch ( Exception ) {
                        // If the string isn't an ip address, or a dns hostname we'll end here.
                        matches = r.Matches (String.Empty);
                    }
                }

                if (matches.Count > 0 ) {
                    foreach (Match aMatch in matches) {


                        if ( Logger.IsDebugEnabled ) {
                            Logger.DebugFormat("Parse: a({0}) b({1}) c({2}) d({3}) r({4})", 
                                aMatch.Groups["a"],
                                aMatch.Groups["b"],
                                aMatch.Groups["c"],
                                aMatch.Groups["d"],
                                aMatch.Groups["range"]);
                        }
			// Convert.ToByte cannot overflow: the pattern limits each group to 0-255.
			iparray[0] = Convert.ToByte (aMatch.Groups["a"].Value);
                        iparray[1] = Convert.ToByte (aMatch.Groups["b"].Value);
                        iparray[2] = Convert.ToByte (aMatch.Groups["c"].Value);
                        iparray[3] = Convert.ToByte (aMatch.Groups["d"].Value);

                        newip = new IPAddress ( iparray );
                        // A range combined with a netmask is rejected.
                        if (aMatch.Groups ["range"].Success) {
                            if ( useNetmask ) {
                                if ( Logger.IsDebugEnabled ) {
                                    Logger.Debug("Parse: range and netmask not supported");
                                }
                                return false;
                            }
                            end = Convert.ToInt32 (aMatch.Groups ["range"].Value);
                            // The pattern allows up to three digits, so a bound like 300 reaches
                            // this check and fails, as does one below the start octet.
                            if ( end < iparray[3] || end > 255 ) {
                                if ( Logger.IsDebugEnabled ) {
                                    Logger.DebugFormat("NAIPParser:Parse: begin octet ({0})has to be less then or equal to end octet ({1})", iparray[3], end );
                                }
                                return false;
                            }
                          
                            for (int iend = Convert.ToInt32(iparray [3]); iend <= end; iend++) {    
                                // avoid adding the gateway and broadcast addresses automatically
                                if ( iparray [3] != 0 && iparray [3] != 255 ) {   
                                    ipList.Add (newip);                                        
                                }
                                if ( iend < end ) {
                                    newip = IncrementIP (ref iparray);
                                }
                            }                          
                        } else if ( useNetmask ) {
                          
                            uintIp = ConvertToMask( newip );
                            uintIpBegin = uintIp & uintNetmask;
                            newip = ConvertFromMask( uintIpBegin );                           
                            iparray = newip.GetAddressBytes();
                            end = (int)~uintNetmask;

                            for( int iend = 0; iend <= end; iend++) {
                                if ( iend != 0 || iparray [3] != 0 ) {    // avoid adding the gateway address since it's always in the network address range
                                    if ( iend != end || iparray [3] != 255 ) {    // avoid adding the broadcast address since it's always in the network address range
                                        ipList.Add (newip);    
                                    }                                
                                }                               
                                if ( iend < end ) {
                                    newip = IncrementIP (ref iparray);
                                }
                            }

                        } else {
                            // A single address is added as-is, even one ending in .0 or .255.
                            newip = new IPAddress( iparray );
                            ipList.Add (newip);
                        }                       
                    }                                      
                    ret = true;
                } else {
                    if (Logger.IsDebugEnabled) {
                        Logger.DebugFormat("NAIPParser:Parse: failed to parse {0}", ipString);
                    }
                    ret = false;
                }
            } catch (ArgumentException e) {
                if ( Logger.IsErrorEnabled ) {
                    Logger.ErrorFormat("NAIPParser:ArgumentException {0}", e.Message);
                }
                ret = false;
            }
            if ( Logger.IsDebugEnabled ) {
                Logger.DebugFormat("End parsing IP {0}, netmask {1}", ipString, ( netmask == null ? "null" : netmask ) );
            }

            return ret;
        }

        private IPAddress IncrementIP (ref Byte[] ipBytes) {            
            if (ipBytes [3] < (Byte)255) {
                ipBytes [3]++;
            }	else if (ipBytes [2] < (Byte)255) {				
		        ipBytes [2]++;
                ipBytes [3] = 0;
            }	else if (ipBytes [1] < (Byte)255) {	
                ipBytes [1]++;
                ipBytes [2] = 0;
                ipBytes [3] = 0;
            }	else if (ipBytes [0] < (Byte)255) {
                ipBytes [0]++;
                ipBytes [1] = 0;
                ipBytes [2] = 0;
                ipBytes [3] = 0;
            } else {
                String error = String.Format("IncrementIP: ip address {0} will overflow if incremented", ipBytes);
                if (Logger.IsErrorEnabled) {
                    Logger.Error(error);
                }
                throw new OverflowException(error);
            }
            return new IPAddress (ipBytes);
        }

        private uint ConvertToMask (IPAddress ipaddr) {
            byte[] ipBytes = ipaddr.GetAddressBytes();
            return BitConverter.ToUInt32( new byte[] { ipBytes[3], ipBytes[2], ipBytes[1], ipBytes[0] }, 0 );
        }

        /// <summary>
        /// Inverse of ConvertToMask on the same host byte order: 0xC0A80100 yields 192.168.1.0.
        /// </summary>
        private IPAddress ConvertFromMask (UInt32 intIpaddr) {
            byte[] ipBytes = new byte[4];
            byte[] mask = BitConverter.GetBytes(intIpaddr);

            ipBytes[3] = mask[0];
            ipBytes[2] = mask[1];
            ipBytes[1] = mask[2];
            ipBytes[0] = mask[3];
            return new IPAddress(ipBytes);
        }
        
        /// <summary>
        /// Groups a to d each take 0-255 with optional leading zeros such as 010; the optional
        /// range group takes one to three digits after a single '-'.
        /// </summary>
        private const String VALIDIPRULE = @"^(?<a>([01]?\d\d?|2[0-4]\d|25[0-5]))[.](?<b>([01]?\d\d?|2[0-4]\d|25[0-5]))[.](?<c>([01]?\d\d?|2[0-4]\d|25[0-5]))[.](?<d>([01]?\d\d?|2[0-4]\d|25[0-5]))([-](?<range>(\d{1,3}))){0,1}$";
    }
}
