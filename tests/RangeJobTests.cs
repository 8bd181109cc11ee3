/*
 * Runs discovery jobs and a few scanner and thread-pool internals, and checks how each ends. A
 * range job's last response is its completion, and bad or missing task parameters end in one
 * completion that carries an error. A scanner's timer raises a timeout only once the step running
 * now is older than the configured limit. A pool thread stopped after its item finished must not
 * keep later work from running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.Threading;
using dradaria.agent.framework.util;
using dradaria.agent.module.asset;
using Xunit;

namespace Tests
{
    public class RangeJobTests
    {
        [Fact]
        public void RangeJobEndsWithItsCompletion()
        {
            // Only the final response is checked. It must be the completion, with job id 7 and no
            // assets of its own, after any asset responses.
            var responses = new Job("127.0.0.7-8").Run();

            var last = responses.Last();
            Assert.True(last.Complete);
            Assert.Equal(7, last.JobId);
            Assert.Empty(last.Assets);
        }

        [Theory]
        [InlineData(11, "timeout")]
        [InlineData(0, null)]
        public void ScanStepOutlivingMaxThreadLiveTimeTimesOut(int minutesAgo, string status)
        {
            // MaxThreadLiveTime is 10 minutes in agent.config; the timer measures the step running now
            var scanner = new NAAssetScanner(IPAddress.Parse("127.0.0.8"), new T_DiscoverService[0], new ArrayList(),
                                             new Hashtable { { "SNMPEnabled", "false" } }, "Immediate");
            // Setting ExecutionTimestamp 11 minutes back exceeds the 10-minute limit, so the timer
            // raises the completion event with status "timeout". At 0 minutes nothing is raised
            // and raised stays null.
            scanner.m_workItemInfo = new NASWorkItemInfo { ExecutionTimestamp = DateTime.Now.AddMinutes(-minutesAgo) };
            string raised = null;
            scanner.OnNAAssetScannerComplete += (sender, args) => raised = args.Status;

            scanner.OnTimerEvent(null);

            Assert.Equal(status, raised);
        }

        [Fact]
        public void StopComingAfterTheItemFinishedLeavesThePoolRunningWork()
        {
            // The constructor is non-public, so reflection builds the pool from 60000, 1 and a
            // log.
            var pool = (NASmartThreadPool)Activator.CreateInstance(typeof(NASmartThreadPool), BindingFlags.Instance | BindingFlags.NonPublic, null,
                new object[] { 60000, 1, new AgentLog(log4net.LogManager.GetLogger(typeof(RangeJobTests))) }, null);
            var first = new NASWorkItemInfo();
            var firstDone = new ManualResetEvent(false);
            var secondDone = new ManualResetEvent(false);
            pool.QueueWorkItem(first, o => firstDone.Set());
            Assert.True(firstDone.WaitOne(5000));
            Thread.Sleep(500); // its thread now waits for work

            // The stop names the thread of an item that already finished. The second item, queued
            // afterwards, must still run within 5 seconds.
            pool.StopThreadWithName(first.ThreadName);
            Thread.Sleep(500);
            pool.QueueWorkItem(new NASWorkItemInfo(), o => secondDone.Set());

            Assert.True(secondDone.WaitOne(5000));
        }

        [Fact]
        public void BadRangeEndsInTheJobsError()
        {
            // The octet 300 makes the range unparsable, so the job gives one completion whose
            // error message quotes the range.
            var responses = new Job("10.0.0.300-2").Run();

            var only = Assert.Single(responses);
            Assert.True(only.Complete);
            Assert.Contains("10.0.0.300-2", only.ErrorMessage);
        }

        [Theory]
        [InlineData(Keys.ASSET_DISCO_IPRANGE)]
        [InlineData(Keys.ASSET_DISCO_JOBNAME)]
        [InlineData(Keys.ASSET_DISCO_PROPERTY)]
        public void MissingParameterEndsInTheJobsError(string key)
        {
            var job = new Job("127.0.0.7");
            // Each case removes one of three task keys. Any one of them missing gives a single
            // response whose error starts with the bad-parameters text.
            job.Task.Remove(key);
            var responses = job.Run();

            var only = Assert.Single(responses);
            Assert.StartsWith("NAAssetMgr Run: bad parameters", only.ErrorMessage);
        }
    }
}
