using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.Threading;
using dradaria.agent.module.asset;
using Xunit;

namespace Tests
{
    public class RangeJobTests
    {
        [Fact]
        public void RangeJobEndsWithItsCompletion()
        {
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
            scanner.m_workItemInfo = new NASWorkItemInfo { ExecutionTimestamp = DateTime.Now.AddMinutes(-minutesAgo) };
            string raised = null;
            scanner.OnNAAssetScannerComplete += (sender, args) => raised = args.Status;

            scanner.OnTimerEvent(null);

            Assert.Equal(status, raised);
        }

        [Fact]
        public void BadRangeEndsInTheJobsError()
        {
            var responses = new Job("10.0.0.300-2").Run();

            var only = Assert.Single(responses);
            Assert.True(only.Complete);
            Assert.Contains("10.0.0.300-2", only.ErrorMessage);
        }

        [Fact]
        public void MissingRangeEndsInTheJobsError()
        {
            var responses = new Job(null).Run();

            var only = Assert.Single(responses);
            Assert.StartsWith("NAAssetMgr Run: bad parameters", only.ErrorMessage);
        }
    }
}
