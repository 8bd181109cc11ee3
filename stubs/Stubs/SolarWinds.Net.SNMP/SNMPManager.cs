// Stand-in for the SolarWinds.Net.SNMP v3 client library (not available here): sends an SNMPv3
// Get/GetNext/GetBulk over UDP, discovering the agent's engine first (RFC 3412, RFC 3414).
using System;
using System.Net;
using System.Threading;
using SnmpWire;

namespace SolarWinds.Net.SNMP
{
    public class SNMPManager : IDisposable
    {
        /// <summary>ErrorNumber: no answer within the timeout and retries.</summary>
        private const int ERROR_NO_ANSWER = -1;
        /// <summary>ErrorNumber: the agent answered with a report (unknown user, wrong digest, ...).</summary>
        private const int ERROR_REPORT = -2;
        /// <summary>ErrorNumber: the answer failed authentication or decryption.</summary>
        private const int ERROR_BAD_ANSWER = -3;

        private const string USM_STATS = "1.3.6.1.6.3.15.1.1.";
        private const string NOT_IN_TIME_WINDOWS = USM_STATS + "2.0";
        private static readonly string[] USM_STATS_NAMES =
        {
            "usmStatsUnsupportedSecLevels", "usmStatsNotInTimeWindows", "usmStatsUnknownUserNames",
            "usmStatsUnknownEngineIDs", "usmStatsWrongDigests", "usmStatsDecryptionErrors"
        };

        private static int s_requestId = new Random().Next(1, int.MaxValue / 2);
        private UdpChannel m_channel;

        public SNMPResponse Query(SNMPRequest request)
        {
            if (request.SNMPVersion != 3)
                throw new ArgumentException("This client speaks SNMPv3 only");
            SNMPResponse response = new SNMPResponse();
            SNMPSessionHandle handle = request.SessionHandle;
            IPEndPoint target = new IPEndPoint(IPAddress.Parse(request.IPAddress), request.TargetPort);
            if (m_channel == null)
                m_channel = new UdpChannel(target.AddressFamily);

            UsmSession usm = handle.SessionState as UsmSession;
            if (usm == null || !usm.Target.Equals(target))
            {
                usm = new UsmSession(target);
                UsmMessage discovered = Exchange(request, usm, true, new WirePdu { Type = WirePdu.GET }, response);
                if (discovered == null)
                    return response;
                if (discovered.EngineId.Length == 0)
                    return Fail(response, ERROR_BAD_ANSWER, "The agent did not tell its engine ID");
                usm.Learn(discovered);
                handle.SessionState = usm;
            }
            usm.Localise(handle);

            WirePdu pdu = new WirePdu { Type = (byte)request.QueryType };
            if (request.QueryType == SNMPQueryType.GetBulk)
                pdu.ErrorIndex = request.MaxReps;
            foreach (string oid in request.OIDs)
                pdu.VarBinds.Add(new WireVarBind { Oid = oid });
            for (int attempt = 0; ; attempt++)
            {
                pdu.RequestId = Interlocked.Increment(ref s_requestId);
                request.RequestID = pdu.RequestId;
                UsmMessage answer = Exchange(request, usm, false, pdu, response);
                if (answer == null)
                    return response;
                if (answer.Pdu.Type == WirePdu.REPORT)
                {
                    string counter = answer.Pdu.VarBinds.Count > 0 ? answer.Pdu.VarBinds[0].Oid : string.Empty;
                    if (counter == NOT_IN_TIME_WINDOWS && attempt == 0)
                    {
                        usm.Learn(answer);
                        continue;
                    }
                    return Fail(response, ERROR_REPORT, "Report " + ReportName(counter));
                }
                response.SNMPErrorStatus = WirePdu.ErrorName(answer.Pdu.ErrorStatus);
                response.ErrorNumber = answer.Pdu.ErrorStatus;
                if (answer.Pdu.ErrorStatus != 0)
                    response.ErrorDescription = string.Format("{0} at variable {1}", response.SNMPErrorStatus, answer.Pdu.ErrorIndex);
                foreach (WireVarBind vb in answer.Pdu.VarBinds)
                    response.OIDs.Add(new COID(vb));
                response.TimeStamp = DateTime.Now;
                return response;
            }
        }

        private UsmMessage Exchange(SNMPRequest request, UsmSession usm, bool discovery, WirePdu pdu, SNMPResponse response)
        {
            int messageId = UsmSession.NextMessageId();
            byte[] message = usm.Encode(messageId, request.SessionHandle, discovery, pdu);
            byte[] answer = m_channel.Exchange(usm.Target, message, (int)request.Timeout.TotalMilliseconds, request.Retries,
                data => UsmSession.MessageId(data) == messageId);
            request.SourcePort = m_channel.LocalPort;
            if (answer == null)
            {
                Fail(response, ERROR_NO_ANSWER, string.Format("No answer from {0}", usm.Target));
                return null;
            }
            string error;
            UsmMessage decoded = usm.Decode(answer, out error);
            if (decoded == null)
                Fail(response, ERROR_BAD_ANSWER, error);
            return decoded;
        }

        private static SNMPResponse Fail(SNMPResponse response, int number, string description)
        {
            response.ErrorNumber = number;
            response.ErrorDescription = description;
            response.SNMPErrorStatus = description;
            return response;
        }

        private static string ReportName(string oid)
        {
            int number;
            if (oid.StartsWith(USM_STATS) && int.TryParse(oid.Substring(USM_STATS.Length).Split('.')[0], out number)
                && number >= 1 && number <= USM_STATS_NAMES.Length)
            {
                return USM_STATS_NAMES[number - 1];
            }
            return oid;
        }

        public void Dispose()
        {
            if (m_channel != null)
                m_channel.Dispose();
            m_channel = null;
        }
    }
}
