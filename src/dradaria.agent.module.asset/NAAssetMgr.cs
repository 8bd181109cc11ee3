/*
 * Runs an asset-discovery job described by a DTORequest and hands every result to DataSender's
 * submit queue rather than returning it. A probe-tag job name takes a short path: tag values are
 * gathered, one self-discovery record is built and queued. Any other name starts a network scan:
 * the IP range is expanded into addresses, one NAAssetScanner per address is queued on a thread
 * pool, and Run polls until m_scanJobs is empty or the agent is shutting down. ScanCompleted is
 * subscribed to each scanner; it queues that device's data and removes its address from m_scanJobs
 * under the same lock, and that removal is what ends Run's wait.
 */
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.framework.Threading;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.ncentralassettag;

using System;
using System.Net;
using System.Threading;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Xml.Serialization;
using log4net;

namespace dradaria.agent.module.asset
{
	public class NAAssetMgr
	{
		private static readonly AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(NAAssetMgr)), null, null);
		/// <summary>
		/// Separate named logger that receives the per-device asset report at debug level, kept
		/// apart from the general log.
		/// </summary>
		private static readonly AgentLog DiscoveryDataLogger = new AgentLog(LogManager.GetLogger("DiscoveryDataSubmission"), null, null);
		private const bool JOBNOTCOMPLETE = false;
		private const bool JOBCOMPLETE = true;
		/// <summary>
		/// Scanners still in flight, keyed by IPAddress. Run adds entries and ScanCompleted removes
		/// them, both under SyncRoot, and Run's wait ends when the table is empty. IPAddress
		/// compares by value, so a repeated address in the parsed list makes Add throw.
		/// </summary>
		private Hashtable m_scanJobs;
		private String m_taskId;
		private int m_jobId;
		private int m_applianceID;
		private String m_jobName;
		private String m_iprange;
		private String m_netmask;
		/// <summary>
		/// Holds the last parameter or scan error. The generic scan runs only while it is still
		/// null, and its final text goes into the end-of-job response.
		/// </summary>
		private String m_errMessage;
		private ServerProxy m_proxy;
		private T_DiscoverService[] m_ports;
		/// <summary>
		/// Scan properties from the request. Its "SNMPEnabled" entry decides whether MIB OIDs are
		/// loaded.
		/// </summary>
		private Hashtable m_prop;
		/// <summary>
		/// Zero-length asset array sent with every job-level response that carries only status or
		/// an error.
		/// </summary>
		private T_AssetData[] m_emptyAssets;
		/// <summary>
		/// NAMIBSetting objects built from the request's MIB OIDs and handed to every scanner.
		/// Entries are only ever appended here, never cleared.
		/// </summary>
		private ArrayList m_miboids = new ArrayList();
        	/// <summary>
        	/// Static, so shared by every NAAssetMgr instance. This class only reads these four
        	/// flags when it builds the end-of-job message, and then resets all of them to false.
        	/// </summary>
        	public static bool FOUND_XA = false;
        	public static bool FOUND_EXEC = false;
        	public static bool XA_ENABLED = false;
        	public static bool EXEC_ENABLED = false; 
		
		/// <summary>
		/// Job names are compared exactly (ordinal, case-sensitive) in Run. The tag name selects
		/// the self-discovery path; the topology name only adds a log line before the ordinary
		/// scan.
		/// </summary>
		public static readonly String ASSET_DISCO_JOBNAME_PROBE_TAG = "Probe Tag Discovery";
		public static readonly String ASSET_DISCO_JOBNAME_PROBE_TOPOLOGY = "Probe Topology Discovery";
		// write out the result with scan IP address sorted
		//
		private bool bDumpResultToFile = false;
		/// <summary>
		/// Set in the constructor. The file is written only when the request's "DumpResultToFile"
		/// flag is true and the job ends without shutdown.
		/// </summary>
		private String strResultFileName = null;
		private SortedList allResults = null;
		/// <summary>
		/// Created in Run and used by StopScanThread to end a timed-out scanner's thread.
		/// </summary>
		private NASmartThreadPool smartThreadPool;

		public NAAssetMgr()
		{
			m_emptyAssets = new T_AssetData[0];
			m_scanJobs = new Hashtable();
			// The result file sits in a log folder beside the base directory and is named with the
			// construction time's file-time tick count, so successive instances get different
			// names. CreateText later overwrites any file that already has this name.
			strResultFileName = AppDomain.CurrentDomain.BaseDirectory.ToString() + "..\\log\\Asset Result " + DateTime.Now.ToFileTime().ToString()+".txt";
			allResults = new SortedList();
		}

		///<summary>
		/// @param dtoRequest The request object has all the parameters in it.
		/// @param dtoResponse The response object wraps up all the results in it.
		///</summary>
		public void Run(DTORequest dtoRequest, out DTOResponse dtoResponse)
		{
			// Never assigned anything else. Every outcome, errors included, reaches the server
			// through DataSender.EnqueueForSubmit.
			dtoResponse = null;

			Logger.InfoFormat("NAAssetMgr Run: start");

			// Make sure we can connect to the service
			//
			m_proxy = ServerProxy.Instance;
			// Without a proxy the method returns before reading any parameter and queues no
			// response at all.
			if (m_proxy == null)
			{
				m_errMessage = String.Format("NAAssetMgr Run: failed to get a ServerProxy for Task({0}) Name({1})", m_jobId, m_jobName);
				if (Logger.IsErrorEnabled)
				{
					Logger.Error(m_errMessage);
				}
				return;
			}

			// Get all the parameters from the dto request
			//
			Hashtable ht = dtoRequest.getTaskParameter();

			// A missing TaskId, JobId or job name records an error but does not stop the method.
			// The generic scan later refuses to run, but the probe-tag branch does not check
			// m_errMessage.
			if (ht.Contains(Keys.TASK_ID))
			{
				m_taskId = (String)ht[Keys.TASK_ID];
			}
			else
			{
				m_errMessage = String.Format("NAAssetMgr Run: failed to find a TaskId in DtoRequest");
				if (Logger.IsErrorEnabled)
				{
					Logger.Error(m_errMessage);
				}
			}

			if (ht.Contains(Keys.ASSET_DISCO_JOBID))
			{
				// This is an unboxing cast: a value that is not a boxed int throws
				// InvalidCastException out of Run, because this part is outside any try.
				m_jobId = (int)ht[Keys.ASSET_DISCO_JOBID];
			}
			else
			{
				m_errMessage = String.Format("NAAssetMgr Run: failed to find a JobId in DtoRequest");
				if (Logger.IsErrorEnabled)
				{
					Logger.Error(m_errMessage);
				}
			}

			if (ht.Contains(Keys.APPLIANCE_ID))
			{
				m_applianceID = (int)ht[Keys.APPLIANCE_ID];
			}
			else
			{
				// The appliance ID is optional and defaults to 0.
				m_applianceID = 0;
			}

			if (ht.Contains(Keys.ASSET_DISCO_JOBNAME))
			{
				m_jobName = (String)ht[Keys.ASSET_DISCO_JOBNAME];
			}
			else
			{
				m_errMessage = String.Format("NAAssetMgr Run: failed to find a Job Name in DtoRequest");
				if (Logger.IsErrorEnabled)
				{
					Logger.Error(m_errMessage);
				}
			}

			// A null job name fails this comparison and takes the scan branch, where the recorded
			// error turns it into a bad-parameters response.
			if (ASSET_DISCO_JOBNAME_PROBE_TAG.Equals(m_jobName))
			{
				try
				{
					Logger.InfoFormat("NAAssetMgr Scan: Running Probe Tag");
					if (Logger.IsDebugEnabled)
					{
						Logger.DebugFormat("NASSetMgr Starting the Tag");
					}
					Dictionary<string, string> generatedtagvalues = new Dictionary<string, string>();
					Dictionary<string, string> registeredtagvalues = new Dictionary<string, string>();
					// The tag object is disposed before self-discovery starts. The two empty
					// dictionaries above are replaced by what these calls return.
					using (NcentralAssetTag nctag = new NcentralAssetTag(Logger, string.Empty))
					{
						generatedtagvalues = nctag.CheckValues();
						registeredtagvalues = nctag.CreateNcentralAssetTag(generatedtagvalues);
					}
					if (Logger.IsDebugEnabled)
					{
						Logger.DebugFormat("NASSetMgr Ending the Tag");
					}
					
					ProbeSelfDiscovery probeSelfDiscovery = new ProbeSelfDiscovery(Logger);

					List<T_KeyValuePair> tKeyValuePairs = new List<T_KeyValuePair>();

					string wmiValue = string.Empty;
					string regValue = string.Empty;
					string fileValue = string.Empty;

					// TryGetValue leaves null when the key is absent. The next line turns null or
					// empty into "" and trims anything else, so each value can be logged and
					// measured.
					registeredtagvalues.TryGetValue("wmi", out wmiValue);
					wmiValue = string.IsNullOrEmpty(wmiValue) ? string.Empty : wmiValue.Trim();
					Logger.DebugFormat(" NAAssetMgr -- wmiValue [{0}] wmiValue.Length {1}", wmiValue, wmiValue.Length);
					registeredtagvalues.TryGetValue("registry", out regValue);
					regValue = string.IsNullOrEmpty(regValue) ? string.Empty : regValue.Trim();
					Logger.DebugFormat(" NAAssetMgr -- regValue [{0}] regValue.Length {1}", regValue, regValue.Length);
					registeredtagvalues.TryGetValue("file", out fileValue);
					fileValue = string.IsNullOrEmpty(fileValue) ? string.Empty : fileValue.Trim();
					Logger.DebugFormat(" NAAssetMgr -- fileValue [{0}] fileValue.Length {1}", fileValue, fileValue.Length);

				
					// At most one "NcentralTag" pair is sent, chosen in the order wmi, registry,
					// file. Example: a wmi value of "  " trims to "", so it is skipped and a
					// registry value "ABC" is used instead.
					if (!string.IsNullOrEmpty(wmiValue))
					{
						T_KeyValuePair tKeyValuePair = new T_KeyValuePair();
						tKeyValuePair.Key = "NcentralTag";
						tKeyValuePair.Value = wmiValue;
						tKeyValuePairs.Add(tKeyValuePair);
					}
					else if (!string.IsNullOrEmpty(regValue))
					{
						T_KeyValuePair tKeyValuePair = new T_KeyValuePair();
						tKeyValuePair.Key = "NcentralTag";
						tKeyValuePair.Value = regValue;
						tKeyValuePairs.Add(tKeyValuePair);
					}
					else if (!string.IsNullOrEmpty(fileValue))
					{
						T_KeyValuePair tKeyValuePair = new T_KeyValuePair();
						tKeyValuePair.Key = "NcentralTag";
						tKeyValuePair.Value = fileValue;
						tKeyValuePairs.Add(tKeyValuePair);
					}

					// If no tag value was found, the list is empty and self-discovery runs with no
					// key-value pairs.
					T_AssetData tAssetData = probeSelfDiscovery.DoSelfDiscoveryScan(tKeyValuePairs);
					if (tKeyValuePairs != null && tKeyValuePairs.Count > 0)
					{
						Logger.DebugFormat(" NAAssetMgr -- tKeyValuePairs.Count [{0}]", tKeyValuePairs.Count);
					}

     	   			//Copy the Tag file to windows temp folder.
        			if (Utility.CopyAssetTagToWindowsTemp(Logger))
        			{
            			// The copy's outcome is only logged; the response below is queued either
            			// way.
            			Logger.DebugFormat(" NAAssetMgr -- Ncentral Asset File exists or copied successfuly ");
        			}
        			else
        			{
            			Logger.DebugFormat(" NAAssetMgr -- Ncentral Asset File Copy to windows temp failed");
        			}

					// On probe-tag success one asset record is queued, with true in the third
					// argument like the other job-end responses, and with the request's scheduler
					// type.
					DTOResponse tDTOResponse = new DTOResponse(new T_AssetData[] { tAssetData }, m_jobId, true, string.Empty,true,dtoRequest.GetSchdulerType());
					DataSender.getInstance().EnqueueForSubmit(tDTOResponse, m_jobId);
					Logger.InfoFormat("NAAssetMgr Scan: Running Probe Tag End");
				}
				catch (Exception e)
				{
					m_errMessage = String.Format("NAAssetMgr Scan Exception Running Probe Tag ({0})", e.Message);
					if (Logger.IsErrorEnabled)
					{
						Logger.Error(m_errMessage);
					}
					// Any failure in the tag path still ends the job: an empty, completed response
					// carrying the exception message is queued.
					DTOResponse tDTOResponse = new DTOResponse(m_emptyAssets, m_jobId, true, m_errMessage);
					DataSender.getInstance().EnqueueForSubmit(tDTOResponse, m_jobId);
				}
			}
			else
			{
				if (ASSET_DISCO_JOBNAME_PROBE_TOPOLOGY.Equals(m_jobName))
				{
					Logger.InfoFormat("NAAssetMgr Scan: Running Probe Topology v2");
				}

				// The range is required. Netmask and ports are optional and stay as they are when
				// absent, and are passed on that way to the parser and the scanners.
				if (ht.Contains(Keys.ASSET_DISCO_IPRANGE))
				{
					m_iprange = (String)ht[Keys.ASSET_DISCO_IPRANGE];
				}
				else
				{
					m_errMessage = String.Format("NAAssetMgr Run: failed to find a ip range in DtoRequest");
					if (Logger.IsErrorEnabled)
					{
						Logger.Error(m_errMessage);

					}
				}

				if (ht.Contains(Keys.ASSET_DISCO_NETMASK))
				{
					m_netmask = (String)ht[Keys.ASSET_DISCO_NETMASK];
				}

				if (ht.Contains(Keys.ASSET_DISCO_PORTS))
				{
					m_ports = (T_DiscoverService[])ht[Keys.ASSET_DISCO_PORTS];
				}
				// The property table is required. Without it m_errMessage is set and SNMP is
				// treated as disabled.
				if (ht.Contains(Keys.ASSET_DISCO_PROPERTY))
				{
					m_prop = (Hashtable)ht[Keys.ASSET_DISCO_PROPERTY];
				}
				else
				{
					m_errMessage = String.Format("NAAssetMgr Run: failed to find the scan related property in DtoRequest");
					if (Logger.IsErrorEnabled)
					{
						Logger.Error(m_errMessage);
					}
				}

				// Build a ArrayList with T_MIB in it
				if (m_prop != null && m_prop.ContainsKey("SNMPEnabled") && bool.Parse((String)m_prop["SNMPEnabled"]))
				{
					// bool.Parse above accepts only "true" or "false" in any case, with
					// surrounding white space allowed; any other text throws out of Run. With SNMP
					// on but no MIB OID entry, m_miboids stays as it was.
					if (ht.Contains(Keys.ASSET_DISCO_MIBOID))
					{
						T_MIBOID[] mibOids = (T_MIBOID[])ht[Keys.ASSET_DISCO_MIBOID];
						foreach (T_MIBOID tm in mibOids)
						{
							dradaria.agent.probe.NASnmpProbe.NAMIBSetting ms = new dradaria.agent.probe.NASnmpProbe.NAMIBSetting(tm.MIBOID, tm.Index);
							m_miboids.Add(ms);
						}
					}
				}
				else
				{
					if (Logger.IsWarnEnabled)
					{
						Logger.Warn("NAAssetMgr: Run : SNMP discovery not enabled.");
					}
				}

				// Check to see if need to dump result to file
				if (ht.ContainsKey("DumpResultToFile"))
				{
					// This unboxing cast requires the value to be a boxed bool.
					bDumpResultToFile = (bool)ht["DumpResultToFile"];
				}

				// Generic scan
				if (m_errMessage == null)
				{
					// Log parameters
					Logger.InfoFormat("NAAssetMgr Scan: Task({0}) Job({1}) Name({2}) Range({3}) Netmask({4})", m_taskId, m_jobId, m_jobName, m_iprange, m_netmask);
					Logger.InfoFormat("NAAssetMgr Scan: {0} ports, {1} miboids and {2} property items",
									  m_ports == null ? 0 : m_ports.Length,
									  m_miboids == null ? 0 : m_miboids.Count,
									  m_prop == null ? 0 : m_prop.Count);
					if (bDumpResultToFile)
					{
						if (Logger.IsDebugEnabled)
							Logger.DebugFormat("Dump To File ({0})", strResultFileName);
					}

					ArrayList ipList;
					NAIPParser parser = new NAIPParser();

					// A range that cannot be parsed ends the job here with a completed error
					// response, and no scanner is created.
					if (!parser.Parse(m_iprange, m_netmask, out ipList))
					{
						m_errMessage = String.Format("NAAssetMgrRun: failed for iprange({0}) netmask({1})", m_iprange, m_netmask);
						if (Logger.IsErrorEnabled)
						{
							Logger.Error(m_errMessage);
						}

						DTOResponse dtoResp1 = new DTOResponse(m_emptyAssets, m_jobId, true, m_errMessage);
						DataSender.getInstance().EnqueueForSubmit(dtoResp1, m_jobId);

						return;
					}

					// Create a task to scan everything using the IP address list
					try
					{
						if (Logger.IsDebugEnabled)
						{
							Logger.DebugFormat("The idle timeout is {0}, the max thread count is {1}",
								DiscoveryConfig.Instance.ThreadIdleTimeOut,
								DiscoveryConfig.Instance.MaxScanThreadCount);
						}
						
						// Pool settings come from DiscoveryConfig. The pool is kept in a field so
						// StopScanThread can reach it from the completion handler.
						smartThreadPool = NASmartThreadPool.GetNASThreadPool(true,
							DiscoveryConfig.Instance.ThreadIdleTimeOut,
							DiscoveryConfig.Instance.MaxScanThreadCount,
							Logger);

						foreach (IPAddress scanIp in ipList)
						{
							if (Logger.IsDebugEnabled)
							{
								Logger.DebugFormat("ScheduleType is {0}", dtoRequest.GetSchdulerType());
							}
							// Every scanner shares the same port array, MIB list and property
							// table.
							NAAssetScanner scanner = new NAAssetScanner(scanIp, m_ports, m_miboids, m_prop, dtoRequest.GetSchdulerType());
							scanner.OnNAAssetScannerComplete += new NAAssetScanner.NAAssetScannerCompleteHandler(ScanCompleted);

							NASWorkItemInfo workItemInfo = new NASWorkItemInfo();
							scanner.m_workItemInfo = workItemInfo;

							// The entry is added before the work item is queued. A scan that
							// finishes at once therefore still finds its address to remove, and
							// the count cannot reach zero early.
							lock (m_scanJobs.SyncRoot)
							{
								m_scanJobs.Add(scanIp, scanner);
							}
							// scanner.Scan runs on a pool thread. workItemInfo is the handle
							// StopScanThread later uses to find that thread by name.
							smartThreadPool.QueueWorkItem(workItemInfo, scanner.Scan);

						}

						// Wait till all jobs are done
						while (true)
						{
							// The loop polls every 10 seconds and sleeps before the first check,
							// so even a single-address job waits at least 10 seconds here.
							Thread.Sleep(10000);

							// On shutdown the loop quits without waiting for scanners that are
							// still running.
							if (StatusMachine.Instance.Status == AgentStatus.SERVICE_STATUS_SHUTDOWN)
							{
								break;
							}

							lock (m_scanJobs.SyncRoot)
							{
								if (m_scanJobs.Count == 0)
								{
									if (Logger.IsDebugEnabled) Logger.Debug("Run finished");
									break;
								}
							}

						}
					}
					catch (Exception e)
					{
						if (Logger.IsErrorEnabled)
						{
							Logger.Error("Run: ", e);
						}
						// An exception while queueing, such as a repeated address, stops the
						// remaining addresses from being queued. The wait loop is skipped, and the
						// message goes into the final response.
						m_errMessage = e.Message;
					}


					// Notify service the status
					if (StatusMachine.Instance.Status != AgentStatus.SERVICE_STATUS_SHUTDOWN)
					{
						// During shutdown no end-of-job response is sent.
						string str = string.Empty;
                        if (XA_ENABLED || EXEC_ENABLED)
                        {
                            // Only one message is chosen. Example: with both flags enabled, XA
                            // found and EXEC not found, the first test fails because XA was found,
                            // the second fails because FOUND_XA is true, and the third gives the
                            // EXEC message. With both enabled and neither found, the combined
                            // message is used.
                            if (XA_ENABLED && EXEC_ENABLED && !FOUND_XA && !FOUND_EXEC)
                                str += "Discovery job completed but a DS-Client and Backup Exec jobs could not be discovered.";
                            else if (XA_ENABLED && !FOUND_XA)
                                str += "Discovery job completed but a DS-Client could not be discovered.";
                            else if (EXEC_ENABLED && !FOUND_EXEC)
                                str += "Discovery job completed but Backup Exec jobs could not be discovered.";
                            // The flags are reset so the next job, in any instance, starts from
                            // false.
                            XA_ENABLED = false;
                            EXEC_ENABLED = false;
                            FOUND_XA = false;
                            FOUND_EXEC = false;
                            if (Logger.IsErrorEnabled)
                            {
                                Logger.Error(str);
                            }
                            // The discovery message is appended to any earlier error, separated by
                            // " ||||| ".
                            if (string.IsNullOrEmpty(m_errMessage))
                                m_errMessage = str;
                            else
                                m_errMessage = m_errMessage + " ||||| " + str;
                        }
						
                        // The completion response carries no assets, because device data was
                        // already queued per address by ScanCompleted.
                        DTOResponse dtoResp2 = new DTOResponse(m_emptyAssets, m_jobId, true, m_errMessage);
						DataSender.getInstance().EnqueueForSubmit(dtoResp2, m_jobId);

						if (Logger.IsInfoEnabled)
						{
							Logger.InfoFormat("Run: jobid({0}) name({1}) complete", m_jobId, m_jobName);
						}

						// The dump is written only after the wait loop, so it holds only the
						// devices that completed before the loop ended.
						if (bDumpResultToFile)
						{
							if (allResults != null)
							{
								// write out all the asset data into a file
								//
								using (System.IO.StreamWriter f = System.IO.File.CreateText(strResultFileName))
								{
									allResults.TrimToSize();
									for (int i = 0; i < allResults.Count; i++)
									{
										// Entries come out in allResults' sorted key order. Each
										// is written as a heading, then the asset lines from
										// CimHelper.OutputAssetData, then a blank line.
										f.WriteLine("Results for {0}", allResults.GetKey(i));

										T_AssetData[] assetDatas = (T_AssetData[])allResults.GetByIndex(i);
										foreach (T_AssetData ad in assetDatas)
										{
											String[] lists = CimHelper.OutputAssetData(ad);
											foreach (String s in lists)
											{
												f.WriteLine(s);
											}
										}
										f.WriteLine("");
									}
									f.Close();
								}
							}
						}
					}
					else
					{
						if (Logger.IsInfoEnabled)
						{
							Logger.Info("***User stopped service***");
						}
					}
				}
				else
				{
					m_errMessage = String.Format("NAAssetMgr Run: bad parameters ({0})", m_errMessage);
					if (Logger.IsErrorEnabled)
					{
						Logger.Error(m_errMessage);
					}

					DTOResponse dtoResp3 = new DTOResponse(m_emptyAssets, m_jobId, true, m_errMessage);
					DataSender.getInstance().EnqueueForSubmit(dtoResp3, m_jobId);
				}
			}
		}

		/// <summary>
		/// Stops the pool thread named in the scanner's work-item info. Failures are logged and not
		/// rethrown, so ScanCompleted still goes on to remove the address.
		/// </summary>
		private void StopScanThread(NAAssetScanner aScanner)
		{
			//use this to help correctly leave the thread.
			String threadName = aScanner.m_workItemInfo.ThreadName;
			try
			{
				if (Logger.IsDebugEnabled)
				{
					Logger.DebugFormat("Try to stop thread {0}", threadName);

				}
				smartThreadPool.StopThreadWithName(threadName);
			}
			catch (Exception e)
			{
				if (Logger.IsErrorEnabled)
				{
					Logger.ErrorFormat("Stopping thread {0} failed with exception: {1}", threadName, e
							   .ToString());
				}
			}
		}


		/// <summary>
		/// Completion handler subscribed for each scanner in Run. The whole body runs under
		/// m_scanJobs' lock, which also serializes writes to allResults and the submit calls.
		/// Whatever the status, and even after an exception, the address is removed at the end, so
		/// Run's wait can finish.
		/// </summary>
		private void ScanCompleted(object sender, NAAssetScannerCompleteEventArgs asce)
		{
			NAAssetScanner scanner = (NAAssetScanner)sender;

			lock (m_scanJobs.SyncRoot)
			{
				// During shutdown the result is dropped, but the address is still removed below.
				if (StatusMachine.Instance.Status != AgentStatus.SERVICE_STATUS_SHUTDOWN)
				{
					try
					{
						if (Logger.IsDebugEnabled)
						{
							// A null Status makes the Equals calls below throw. The catch logs the
							// exception, and the address is still removed.
							Logger.DebugFormat("ScanCompleted: for device({0}) status({1}) ScheduleType ({2})", asce.Ipaddress.ToString(), asce.Status, scanner.Scheduletype);
						}

						// timeout
						if (asce.Status.Equals("timeout"))
						{
							if (Logger.IsDebugEnabled)
							{
								Logger.DebugFormat("ScanCompleted: Asset Discovery timeout when scan ipaddress {0}", asce.Ipaddress.ToString());
							}
							//
							// Stops this thread so it doesn't take up to the thread idle time out value to respond.
							StopScanThread(scanner);
						}
						else
						{
							// Status strings are compared exactly. "ok" with CIM data and
							// key-value pairs takes this branch, and "ok" with CIM data only takes
							// the next one. "nok", or an empty CIM array, is only logged. Any
							// other case goes straight to removal.
							if (asce.Status.Equals("ok") && scanner.TCIM != null && scanner.TCIM.Length > 0 && scanner.TKeyValuePairs != null && scanner.TKeyValuePairs.Length > 0)
							{
								// parse the result and verify against the policy
								//
								T_AssetData[] assetDatas = new T_AssetData[1];
								T_AssetData assetData = CimHelper.CreateRemoteAssetData(scanner.HostName, scanner.ScanIP, scanner.FQDN, scanner.TCIM, scanner.TKeyValuePairs);
								assetDatas[0] = assetData;

								// Per-device response: it has false in the third argument, unlike
								// the job-end responses, and carries the scanner's scheduler type.
								DTOResponse dtoResp = new DTOResponse(assetDatas, m_jobId, false, String.Empty,true,scanner.Scheduletype);
								DataSender.getInstance().EnqueueForSubmit(dtoResp, m_jobId);

								if (bDumpResultToFile)
								{
									if (assetDatas != null)
									{
										// Recorded only when dumping. A second completion for the
										// same address string would throw here and skip the debug
										// report below.
										allResults.Add(asce.Ipaddress.ToString(), assetDatas);
									}
								}

								// always output the SNMP, wmi and asset tag information for file/wmi collection.
								if (DiscoveryDataLogger.IsDebugEnabled)
								{
									DiscoveryDataLogger.DebugFormat("");
									DiscoveryDataLogger.DebugFormat("*** Asset Discovery report for device {0} ***", asce.Ipaddress.ToString());
									DiscoveryDataLogger.Debug("Discovery Submission Data - Start");
									String[] lists = CimHelper.OutputAssetData(assetData);
									foreach (String s in lists)
									{
										try
										{
											//filter out snmp v3 password outputs.
											bool isAuthPassword = s.Contains("authPassword");
											// Lines mentioning the SNMP v3 authPassword or
											// encryptionPassword are kept out of the discovery
											// log.
											bool isEncryptionPassword = s.Contains("encryptionPassword");
											if (!isAuthPassword && !isEncryptionPassword)
											{
												DiscoveryDataLogger.Debug(s);
											}
										}
										catch (ArgumentOutOfRangeException ex)
										{
											DiscoveryDataLogger.DebugFormat("Exception : attempting to exclude SNMP V3 authPassword and encryptionPassword. [{0}]", ex);
										}
									}
									DiscoveryDataLogger.Debug("Discovery Submission Data - End");
								}

							}
							else if (asce.Status.Equals("ok") && scanner.TCIM != null && scanner.TCIM.Length > 0)
							{
								// parse the result and verify against the policy
								//
								T_AssetData[] assetDatas = new T_AssetData[1];
								// Same as the branch above, but no key-value pairs are passed to
								// CimHelper.
								T_AssetData assetData = CimHelper.CreateRemoteAssetData(scanner.HostName, scanner.ScanIP, scanner.FQDN, scanner.TCIM, null);
								assetDatas[0] = assetData;

								DTOResponse dtoResp = new DTOResponse(assetDatas, m_jobId, false, String.Empty, true, scanner.Scheduletype);
								DataSender.getInstance().EnqueueForSubmit(dtoResp, m_jobId);

								if (bDumpResultToFile)
								{
									if (assetDatas != null)
									{
										allResults.Add(asce.Ipaddress.ToString(), assetDatas);
									}
								}

								// always output the SNMP, wmi and asset tag information for file/wmi collection.
								if (DiscoveryDataLogger.IsDebugEnabled)
								{
									DiscoveryDataLogger.DebugFormat("");
									DiscoveryDataLogger.DebugFormat("*** Asset Discovery report for device {0} ***", asce.Ipaddress.ToString());
									DiscoveryDataLogger.Debug("Discovery Submission Data - Start");
									String[] lists = CimHelper.OutputAssetData(assetData);
									foreach (String s in lists)
									{
										try
										{
											//filter out snmp v3 password outputs.
											bool isAuthPassword = s.Contains("authPassword");
											bool isEncryptionPassword = s.Contains("encryptionPassword");
											if (!isAuthPassword && !isEncryptionPassword)
											{
												DiscoveryDataLogger.Debug(s);
											}
										}
										catch (ArgumentOutOfRangeException ex)
										{
											DiscoveryDataLogger.DebugFormat("Exception : attempting to exclude SNMP V3 authPassword and encryptionPassword. [{0}]", ex);
										}
									}
									DiscoveryDataLogger.Debug("Discovery Submission Data - End");
								}
							}
							// when not found
							else if (asce.Status.Equals("nok") || scanner.TCIM != null && scanner.TCIM.Length == 0)
							{

								// Because && binds tighter than ||, this branch is taken for
								// "nok", or for a non-null empty CIM array with any status.
								if (Logger.IsDebugEnabled)
								{
									Logger.DebugFormat("ScanCompleted: Asset Discovery found no device for ipaddress {0}", asce.Ipaddress.ToString());
								}
							}
						}
					}
					catch (Exception e)
					{
						if (Logger.IsErrorEnabled)
						{
							Logger.ErrorFormat("ScanCompleted for {0}, Exception during processing data: {1}", asce.Ipaddress.ToString(), e.ToString());
						}
					}
				}

				// Removal runs even during shutdown or after an exception above. The key is the
				// event's address, which must equal the one Run added for the count to drop.
				m_scanJobs.Remove(asce.Ipaddress);
				if (Logger.IsInfoEnabled)
				{
					Logger.InfoFormat("The current count of IP to be scanned is {0}", m_scanJobs.Count);
				}
			}
		}
	}
}
