using System.Linq;
using Xunit;

namespace Tests
{
    public class BackupTests
    {
        private static Job AsigraJob(string user, string password, string port)
        {
            var job = new Job("127.0.0.6");
            job.Properties["AsigraDiscoEnabled"] = "true";
            job.Properties["AsigraDiscoPort"] = port;
            job.Properties["AsigraDiscoUserName"] = user;
            job.Properties["AsigraDiscoPassword"] = password;
            return job;
        }

        [Fact]
        public void AsigraJobSubmitsTheDsClientsBackupSets()
        {
            var responses = AsigraJob("U", "P", "4411").Run();

            var asset = responses.SelectMany(r => r.Assets).Single();
            Assert.Equal(new[] { "Finance file server", "Exchange mailboxes" }, Job.Values(asset, "BackupJob", "BackupSetName"));
            Assert.Equal(new[] { "XABackup", "XABackup" }, Job.Values(asset, "BackupJob", "DiscoveryType"));
            Assert.Equal(new[] { "4411" }, Job.Values(asset, "BackupDiscoConfig", "Port"));
            // A job that succeeds leaves the last response's ErrorMessage empty.
            Assert.True(string.IsNullOrEmpty(responses.Last().ErrorMessage));
        }

        [Theory]
        [InlineData("U", "wrong", "4411")]
        [InlineData("U", "P", "4412")]
        public void AsigraJobWithoutAnAnswerEndsWithTheDsClientMessage(string user, string password, string port)
        {
            var responses = AsigraJob(user, password, port).Run();

            var asset = responses.SelectMany(r => r.Assets).Single();
            // With no answer, the BackupJob and BackupDiscoConfig tables have no records, and the
            // error shows only in the last response.
            Assert.Empty(Job.Values(asset, "BackupJob", "BackupSetID"));
            Assert.Empty(Job.Values(asset, "BackupDiscoConfig", "DiscoveryType"));
            Assert.Equal("Discovery job completed but a DS-Client could not be discovered.", responses.Last().ErrorMessage);
        }

        [Fact]
        public void BackupExecWithoutSqlServerEndsWithItsMessage()
        {
            var job = new Job("127.0.0.6");
            job.Properties["BackupExecDiscoEnabled"] = "true";
            job.Properties["BackupExecDiscoAccount"] = "beuser";
            job.Properties["BackupExecDiscoPassword"] = "secret";
            job.Properties["BackupExecDiscoDB"] = "BEDB";

            var responses = job.Run();

            Assert.Single(responses.SelectMany(r => r.Assets));
            Assert.Equal("Discovery job completed but Backup Exec jobs could not be discovered.", responses.Last().ErrorMessage);
        }
    }
}
