/*
 * Tests whether a set of SNMP credentials works against the scanned host (m_ipaddr) by sending one
 * Get for the MIB-II sysObjectID scalar, and records the outcome of the host's discovery
 * prechecks. For SNMP version 3, checkSnmpSuccessfulConfiguration builds an SNMPRequest from the
 * v3 properties and queries it through SNMPManager. For other versions it uses the Snmp, CTarget
 * and Pdu types instead. On either path, an answer carrying a NoSuchObject or NoSuchInstance
 * marker raises an exception, which the method turns into false. RunDiscoveryPrecheck runs six
 * protocol prechecks in a fixed order and stores their flags and messages in alDiscoveryPrecheck.
 */
using System;
using System.Collections.Generic;
using dradaria.agent.framework;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.exception;
using SolarWinds.Net.SNMP;
using Org.Snmp.Snmp_pp;
using SnmpError = Org.Snmp.Snmp_pp.SnmpError;
using SnmpException = Org.Snmp.Snmp_pp.SnmpException;
using UdpAddress = Org.Snmp.Snmp_pp.UdpAddress;

namespace dradaria.agent.module.asset
{
    /// <summary>
    /// Executes the asset scan probes and collects the information
    /// gathered from these probes.
    /// </summary>
    public partial class NAAssetScanner {

        /// <summary>
        /// Determines if "tryVersion" and "trySnmpProperties" will be successful
        /// </summary>
        public bool checkSnmpSuccessfulConfiguration(
            int tryVersion,
            SnmpProperties trySnmpProperties, out SnmpProperties successfulSnmp) {
            // ret stays false and successfulSnmp stays null unless a probe fully succeeds; the out
            // parameter has to be assigned on every path, including the early returns.
            var ret = false;
            successfulSnmp = null;
            // This is the sysObjectID instance from the standard system group, whose value is an
            // OBJECT IDENTIFIER, so the v3 path uses the value type as part of its success test.
            var strSysObjectIdOid = "1.3.6.1.2.1.1.2.0";
            // Only the integer 3 takes the v3 path; any other tryVersion falls through to the
            // v1/v2 code, which reads the version from trySnmpProperties.SNMPVersion rather than
            // from tryVersion.
            if (tryVersion == 3) {

                var requestGetTest = new SNMPRequest();

                requestGetTest.IPAddress = m_ipaddr.ToString();

                // snmpV3Timeout is read as milliseconds, so a value of 2000 gives a two-second
                // timeout.
                requestGetTest.Timeout = TimeSpan.FromMilliseconds(trySnmpProperties.v3.snmpV3Timeout);
                requestGetTest.Retries = trySnmpProperties.v3.snmpV3Retry;
                requestGetTest.SNMPVersion = 3;

                // If the user name or context name is null or empty, the session keeps its own
                // value for that field.
                if (!string.IsNullOrEmpty(trySnmpProperties.v3.snmpV3UserName))
                {
                    requestGetTest.SessionHandle.Username = trySnmpProperties.v3.snmpV3UserName;
                }

                if (!string.IsNullOrEmpty(trySnmpProperties.v3.snmpContextName))
                {
                    requestGetTest.SessionHandle.ContextName = trySnmpProperties.v3.snmpContextName;
                }

                requestGetTest.TargetPort = trySnmpProperties.v3.snmpV3Port;
                
                // authPrivToUse derives the security level from the v3 properties, and the
                // branches below copy only the credentials that level uses.
                requestGetTest.SessionHandle.SecurityFlag = authPrivToUse(trySnmpProperties.v3);

                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("From DMS direct snmpV3UserName       [{0}] snmpContextName           [{1}]", trySnmpProperties.v3.snmpV3UserName, trySnmpProperties.v3.snmpContextName);
                    logger.DebugFormat("                snmpV3AuthType       [{0}] ", trySnmpProperties.v3.snmpV3AuthType);
                    logger.DebugFormat("                snmpV3EncryptionType [{0}] ", trySnmpProperties.v3.snmpV3EncryptionType);
                    logger.DebugFormat("                snmpV3Port           [{0}] snmpV3Retry               [{1}] snmpV3Timeout[{2}]", trySnmpProperties.v3.snmpV3Port, trySnmpProperties.v3.snmpV3Retry, trySnmpProperties.v3.snmpV3Timeout);

                    logger.DebugFormat("Derived         SecurityFlag         [{0}] ", requestGetTest.SessionHandle.SecurityFlag);
                }

                // With noAuthNoPriv, no passwords are copied, and the auth and privacy types are
                // fixed to MD5 and DES whatever types are configured.
                if (requestGetTest.SessionHandle.SecurityFlag == SNMPv3SecurityOption.NoAuthNoPriv)
                {
                    if (logger.IsDebugEnabled) {
                        logger.DebugFormat("noAuthNoPriv SecurityFlag [{0}] ", requestGetTest.SessionHandle.SecurityFlag);
                    }
                    requestGetTest.SessionHandle.AuthType = SNMPAuth.MD5;
                    requestGetTest.SessionHandle.PrivacyType = SNMPPriv.DES;
                }
                else if (requestGetTest.SessionHandle.SecurityFlag == SNMPv3SecurityOption.AuthNoPriv)
                {
                    if (logger.IsDebugEnabled) {
                        logger.DebugFormat("authNoPriv SecurityFlag [{0}] ", requestGetTest.SessionHandle.SecurityFlag);
                    }
                    // With authNoPriv, the configured auth type and password are used, the privacy
                    // type is fixed to DES, and no encryption password is set.
                    requestGetTest.SessionHandle.AuthType = checkAuthType(trySnmpProperties.v3.snmpV3AuthType);
                    requestGetTest.SessionHandle.AuthPassword = trySnmpProperties.v3.snmpV3AuthPassword;
                    requestGetTest.SessionHandle.PrivacyType = SNMPPriv.DES;
                }
                else if (requestGetTest.SessionHandle.SecurityFlag == SNMPv3SecurityOption.AuthPriv)
                {
                    logger.DebugFormat("authPriv SecurityFlag [{0}] ", requestGetTest.SessionHandle.SecurityFlag);
                    // With authPriv, both the auth and the privacy settings come from
                    // configuration; checkAuthType and checkEncryptType map the configured names
                    // to the library's enum values.
                    requestGetTest.SessionHandle.AuthType = checkAuthType(trySnmpProperties.v3.snmpV3AuthType);
                    requestGetTest.SessionHandle.AuthPassword = trySnmpProperties.v3.snmpV3AuthPassword;
                    requestGetTest.SessionHandle.PrivacyType = checkEncryptType(trySnmpProperties.v3.snmpV3EncryptionType);
                    requestGetTest.SessionHandle.EncryptionPassword = trySnmpProperties.v3.snmpV3EncryptionPassword;
                }
                else {
                    // For any other flag, AuthType and PrivacyType keep their session values, and
                    // the query below still runs.
                    if (logger.IsDebugEnabled) {
                        logger.DebugFormat("Unknown Security Flag. [{0}] ", requestGetTest.SessionHandle.SecurityFlag);
                    }
                }

                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("Credentials     snmpV3UserName       [{0}] snmpContextName           [{1}]", requestGetTest.SessionHandle.Username, requestGetTest.SessionHandle.ContextName);
                    logger.DebugFormat("                snmpV3AuthType       [{0}] ", requestGetTest.SessionHandle.AuthType);
                    logger.DebugFormat("                snmpV3EncryptionType [{0}] ", requestGetTest.SessionHandle.PrivacyType);
                    logger.DebugFormat("                snmpV3Port           [{0}] snmpV3Retry               [{1}] snmpV3Timeout[{2}]", requestGetTest.TargetPort, requestGetTest.Retries, requestGetTest.Timeout);
                }
                try {
                    // Only the password lengths are logged, with "*" in place of the value; if
                    // reading either length throws, the exception is logged at debug level and the
                    // probe goes on.
                    if (requestGetTest.SessionHandle.AuthPassword.Length > 0) {
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("                    A [{0}]  [{1}]", "*", requestGetTest.SessionHandle.AuthPassword.Length);
                        }
                    }
                    if (requestGetTest.SessionHandle.EncryptionPassword.Length > 0) {
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("                    E [{0}]  [{1}]", "*", requestGetTest.SessionHandle.EncryptionPassword.Length);
                        }
                    }
                }
                catch (Exception exc) {
                    if (logger.IsDebugEnabled) {
                        logger.DebugFormat("Exception: checkSnmpSuccessfulConfiguration [{0}]  ", exc);
                    }
                 
                }

                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("Derived         SecurityFlag         [{0}] ", requestGetTest.SessionHandle.SecurityFlag);
                }

                requestGetTest.MaxReps = 5;
                // A plain Get is issued for the single OID added inside the using block below.
                requestGetTest.QueryType = SNMPQueryType.Get;


                // oidType starts as NULL, so a response with no varbinds can never pass the
                // OBJECTIDENTIFIER test further down.
                var oidType = SNMPValueType.NULL;
                using (var snmpGetTest = new SNMPManager()) {
                    requestGetTest.OIDs.Add(strSysObjectIdOid);
                    try {
                        if (snmpGetTest != null) {
                            var responseGetTest = snmpGetTest.Query(requestGetTest);

                            if (logger.IsDebugEnabled) {
                                logger.DebugFormat("strSysObjectIdOid [{0}]  Query(requestGetTest) ", strSysObjectIdOid);
                                logger.DebugFormat("timestamp [{0}] error [{1}] count [{2}] errorNumber [{3}] errorDesc [{4}]", responseGetTest.TimeStamp, responseGetTest.SNMPErrorStatus, responseGetTest.OIDs.Count, responseGetTest.ErrorNumber, responseGetTest.ErrorDescription);
                            }
                            if (responseGetTest.OIDs.Count > 0) {
                                // oidValidator throws on a NoSuchObject or NoSuchInstance value,
                                // and the catch below turns that into false; otherwise oidType
                                // ends up holding the type of the last varbind.
                                foreach (COID oid in responseGetTest.OIDs) {
                                    if (logger.IsDebugEnabled) {
                                        logger.DebugFormat("Successful snmp-Get of Value [{0}] type [{1}]", oid.Value, oid.ValueType);
                                    }
                                    oidValidator(oid);

                                    oidType = oid.ValueType;
                                    
                                }
                            }

                            if (logger.IsDebugEnabled) {
                                logger.DebugFormat("SNMP V3 snmp-Get         using the following ip            [{0}] SecurityFlag      [{1}]   username[{2}]", requestGetTest.IPAddress, requestGetTest.SessionHandle.SecurityFlag, requestGetTest.SessionHandle.Username);
                                logger.DebugFormat("                                             Authkey       [{0}] ", "*");
                                logger.DebugFormat("                                             EncryptionKey [{0}] ", "*");
                                logger.DebugFormat("                                             target port   [{0}] source port [{1}]   retry [{2}] timeout [{3}]", requestGetTest.TargetPort, requestGetTest.SourcePort, requestGetTest.Retries, requestGetTest.Timeout);
                                logger.DebugFormat("                                             SessionState  [{0}] requestID   [{1}]   ", requestGetTest.SessionHandle.SessionState, requestGetTest.RequestID);

                                logger.DebugFormat("Returned                errorNumber [{0}] errorDesc [{1}] count [{2}] ", responseGetTest.ErrorNumber, responseGetTest.ErrorDescription, responseGetTest.OIDs.Count);
                                logger.DebugFormat("                        timestamp   [{0}] ", responseGetTest.TimeStamp);
                            }

                            // All three conditions must hold: error number 0, exactly one varbind,
                            // and that varbind typed OBJECTIDENTIFIER. For example, an agent that
                            // answers with error 0 and an OCTET STRING value fails the type test
                            // and gives false.
                            if ((responseGetTest.ErrorNumber == 0) && (responseGetTest.OIDs.Count == 1) && (oidType == SNMPValueType.OBJECTIDENTIFIER)) {
                                // all good got snmp information
                                if (logger.IsDebugEnabled) {
                                    logger.DebugFormat("checkSnmpSuccessfulConfiguration: Found Successful SNMP Profile. ");
                                }
                                ret = true;
                                successfulSnmp = trySnmpProperties;
                            }
                            else {
                                if (logger.IsDebugEnabled) {
                                    logger.DebugFormat("checkSnmpSuccessfulConfiguration: Not a successful Profile.");
                                }
                                ret = false;
                                successfulSnmp = null;
                            }


                        }
                    }
                    catch(Exception e) {
                        // Any exception from the query or from oidValidator returns false;
                        // successfulSnmp is still null at that point because it is only assigned
                        // after the checks pass.
                        logger.DebugFormat("Exception  [{0}]", e);
                        return false;
                    }
                }

                return ret;
            } 
            // not snmp v3.
            try {


                // Ver1 is the default, so any SNMPVersion string other than exactly "1" or "2"
                // (for example "2c") is probed as version 1.
                var snmpVersion = SnmpVersion.Ver1;
                using (var snmp = new Snmp(false))
                {
                    // The v1/v2 path sends to the port in SNMPPort, not to the v3 port setting.
                    var address = new UdpAddress(m_ipaddr.ToString(),trySnmpProperties.SNMPPort);

                    if (trySnmpProperties.SNMPVersion == "1") {
                        snmpVersion = SnmpVersion.Ver1;
                    }
                    else if (trySnmpProperties.SNMPVersion == "2") {
                        snmpVersion = SnmpVersion.Ver2;
                    }
                    if (logger.IsDebugEnabled) {
                        logger.DebugFormat("Preparing to check strSysObjectIdOid: [{0}] ", strSysObjectIdOid);
                        logger.DebugFormat("trySnmpProperties.SNMPCommunity: [{0}]", "*");
                        logger.DebugFormat("trySnmpProperties.SNMPRetry: [{0}]", trySnmpProperties.SNMPRetry);
                        logger.DebugFormat("trySnmpProperties.SNMPTimeout: [{0}]", trySnmpProperties.SNMPTimeout);
                        logger.DebugFormat("trySnmpProperties.SNMPVersion: [{0}]", trySnmpProperties.SNMPVersion);
                    }

                    // The same community string is passed for both community arguments, and the
                    // retry and timeout values come from the v1/v2 properties.
                    var target = new CTarget(address, snmpVersion, trySnmpProperties.SNMPCommunity,
                        trySnmpProperties.SNMPCommunity, trySnmpProperties.SNMPRetry, trySnmpProperties.SNMPTimeout);

                    var sysObjectIdOid = new Oid(strSysObjectIdOid);


                    var pdu = new Pdu(PduType.Get, sysObjectIdOid);

                    // Only the first varbind of the result is examined; if the list is empty, the
                    // indexing throws and the catch below reports failure.
                    var result = snmp.Invoke(pdu, target);
                    var responseVar = result.Vbs[0];


                    //This will through an exception if the value is an exception
                    ValidateOIDValueV2(responseVar);
                }

                // This is reached only when Invoke and the validation did not throw; unlike the v3
                // path, there is no check on the error status, the varbind count or the value
                // type.
                successfulSnmp = trySnmpProperties;
                return true;

            }
            catch (Exception e) {
                // Any exception, including a rejected OID value, returns false and leaves
                // successfulSnmp null.
                logger.DebugFormat("checkSnmpSuccessfulConfiguration V1 or V2 Exception [{0}]", e);
                return false;
            }
        }

        /// <summary>
        /// Returns the varbind value as a string, or throws when the agent reported that the OID
        /// does not exist.
        /// </summary>
        private string ValidateOIDValueV2(Vb responseVar)
        {
            string ret = null;

            try
            {
                var oidValueType = responseVar.Value.SmiSyntax;
                // NoSuchInstance and NoSuchObject both raise the same NoSuchName SnmpException,
                // which the SnmpException catch below replaces with yet another NoSuchName
                // exception.
                if (SnmpConstants.SMI_NOSUCHINSTANCE == oidValueType)
                {
                    logger.DebugFormat("Throwing a NoSuchInstance snmp error");
                    throw new SnmpException(SnmpError.NoSuchName, 1, "NosuchInstance");
                }
                if (SnmpConstants.SMI_NOSUCHOBJECT == oidValueType)
                {
                    logger.DebugFormat("Throwing a NoSuchObject snmp error");
                    throw new SnmpException(SnmpError.NoSuchName, 1, "NosuchInstance");
                }


                ret = responseVar.Value.ToString();
            }
            catch (SnmpException ex)
            {
                // Because the exception is rethrown with a fixed message, callers cannot tell a
                // NoSuchObject answer from a NoSuchInstance answer.
                logger.ErrorFormat("ValidateOIDValueV2: snmp exception caught: {0}", ex);
                // Problem with the OID value, just forward it.
                throw new SnmpException(SnmpError.NoSuchName, 1, "noSuchName or NosuchInstance");
            }
            catch (Exception e)
            {
                // Any other failure while reading the value is wrapped in a GenericException that
                // keeps only the original message text.
                logger.ErrorFormat("ValidateOIDValueV2: exception caught:{0}", e);
                throw new GenericException("convertValueToString : " + e.Message);

            }

            return ret;
        }

        /// <summary>
        /// Checks the value of an object identifier
        /// </summary>
        /// <param name="oid"></param>
        /// <exception cref="GenericException">Thrown when the COID value is OID_TYPE_NOSUCHOBJECT or OID_TYPE_NOSUCHINSTANCE</exception>
        public void oidValidator(COID oid) { 
            // Only the two SNMP exception markers throw; every other value type passes without a
            // check.
            switch (oid.ValueType) {
                case SNMPValueType.NoSuchObject:
                    throw new GenericException("SNMPV3Client Exception OID_TYPE_NOSUCHOBJECT.");
                case SNMPValueType.NoSuchInstance:
                    throw new GenericException("SNMPV3Client Exception OID_TYPE_NOSUCHINSTANCE.");
                    
                default:
                    break;
            }
        }

        /// <summary>
        /// Runs the six discovery prechecks for the scanned host and replaces alDiscoveryPrecheck
        /// with their results, each stored as a string.
        /// </summary>
        public void RunDiscoveryPrecheck()
        {
            bool bSkip = false;
            bool precheckWMI = false;
            bool precheckRegQuery = false;
            bool precheckNetBios = false;
            bool precheckSNMP = false;
            bool precheckAdminShare = false;
            bool precheckSSH = false;

            // The messages start out empty, so every result entry has a value even when a precheck
            // never runs or throws before assigning its out parameter.
            string WMIErrorMsg = string.Empty;
            string RegQueryErrorMsg = string.Empty;
            string NetBiosErrorMsg = string.Empty;
            string SNMPErrorMsg = string.Empty;
            string AdminShareErrorMsg = string.Empty;
            string SSHErrorMsg = string.Empty;

            if (!bSkip)
            {
                try
                {
                    if (precheckLogger.IsDebugEnabled) { precheckLogger.DebugFormat("Starting discovery precheck for ({0})", m_ScanIP);}

                    // The prechecks run in the order WMI, RegQuery, NetBios, SNMP, AdminShare, SSH
                    // inside a single try, so if one throws, the later ones are skipped and keep
                    // false and an empty message.
                    precheckWMI = WMIPrecheck(out WMIErrorMsg);
       
                    precheckRegQuery = RegQueryPrecheck(out RegQueryErrorMsg);

                    precheckNetBios = NetBiosPrecheck(out NetBiosErrorMsg);

                    precheckSNMP = SNMPPrecheck(out SNMPErrorMsg);

                    precheckAdminShare = AdminSharePrecheck(out AdminShareErrorMsg);

                    precheckSSH = SSHPrecheck(out SSHErrorMsg);


                    if (precheckLogger.IsDebugEnabled)
                    {
                        precheckLogger.DebugFormat("Precheck results: precheckWMI: {0}, precheckRegQuery: {1}, precheckNetBios: {2}, precheckSNMP: {3}, precheckAdminShare: {4}, precheckSSH: {5}",
                            precheckWMI.ToString(), precheckRegQuery.ToString(), precheckNetBios.ToString(), precheckSNMP.ToString(), precheckAdminShare.ToString(), precheckSSH.ToString());
                        precheckLogger.DebugFormat("RunDiscoveryPrecheck(): WMIErrorMsg: {0}", WMIErrorMsg);
                        precheckLogger.DebugFormat("RunDiscoveryPrecheck(): RegQueryErrorMsg: {0}", RegQueryErrorMsg);
                        precheckLogger.DebugFormat("RunDiscoveryPrecheck(): NetBiosErrorMsg: {0}", NetBiosErrorMsg);
                        precheckLogger.DebugFormat("RunDiscoveryPrecheck(): SNMPErrorMsg: {0}", SNMPErrorMsg);
                        precheckLogger.DebugFormat("RunDiscoveryPrecheck(): AdminShareErrorMsg: {0}", AdminShareErrorMsg);
                        precheckLogger.DebugFormat("RunDiscoveryPrecheck(): SSHErrorMsg: {0}", SSHErrorMsg);

                    }
                }
                catch (Exception ex)
                {
                    // The exception is only logged, through logger rather than precheckLogger and
                    // only as its message, and the flags gathered so far are still stored below.
                    if (logger.IsDebugEnabled) {
                        logger.DebugFormat("Discovery precheck exception: {0}", ex.Message);
                    }
                }
            }
            // A new dictionary is built on each call, so results from an earlier run are dropped.
            // It always holds twelve entries: six flags as the strings "True" or "False" and six
            // messages. Because the keys are distinct, none of the Add calls can fail on a
            // duplicate key.
            alDiscoveryPrecheck = new Dictionary<string, string>();
            alDiscoveryPrecheck.Add("PrecheckWMI", precheckWMI.ToString());
            alDiscoveryPrecheck.Add("PrecheckRegQuery", precheckRegQuery.ToString());
            alDiscoveryPrecheck.Add("PrecheckNetBios", precheckNetBios.ToString());
            alDiscoveryPrecheck.Add("PrecheckSNMP", precheckSNMP.ToString());
            alDiscoveryPrecheck.Add("PrecheckAdminShare", precheckAdminShare.ToString());
            alDiscoveryPrecheck.Add("PrecheckSSH", precheckSSH.ToString());
            alDiscoveryPrecheck.Add("PrecheckWMIResult", WMIErrorMsg);
            alDiscoveryPrecheck.Add("PrecheckRegQueryResult", RegQueryErrorMsg);
            alDiscoveryPrecheck.Add("PrecheckNetBiosResult", NetBiosErrorMsg);
            alDiscoveryPrecheck.Add("PrecheckSNMPResult", SNMPErrorMsg);
            alDiscoveryPrecheck.Add("PrecheckAdminShareResult", AdminShareErrorMsg);
            alDiscoveryPrecheck.Add("PrecheckSSHResult", SSHErrorMsg);
        }
    }

}
