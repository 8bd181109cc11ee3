using System.Collections.Generic;
using System.Linq;
using dradaria.agent.framework;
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

        [Fact]
        public void ScanOutlivingMaxThreadLiveTimeIsStopped()
        {
            // 127.0.0.9 answers ping (loopback): a scan that runs its course submits it
            List<DTOResponse> responses = null;
            Job.WithSetting("MaxThreadLiveTime", "0", () => responses = new Job("127.0.0.9").Run());

            Assert.Empty(responses.SelectMany(r => r.Assets));
            Assert.True(responses.Last().Complete);
            Assert.Single(new Job("127.0.0.9").Run().SelectMany(r => r.Assets));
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
