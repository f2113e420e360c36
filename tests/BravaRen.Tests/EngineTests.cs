using System;
using System.IO;
using Xunit;

namespace BravaRen
{
    public class EngineTests : IDisposable
    {
        readonly string _log = Path.GetTempFileName();

        public void Dispose() => File.Delete(_log);

        // LogPath is only set by StartAsync, which runs the installer.
        Engine WithLog(string text)
        {
            File.WriteAllText(_log, text);
            var engine = new Engine();
            typeof(Engine).GetProperty(nameof(Engine.LogPath)).SetValue(engine, _log);
            return engine;
        }

        [Fact]
        public void ReadCountsFilesAndSeesTheServiceAndTheEnd()
        {
            var half = WithLog("Dest filename: C:\\a\\one.exe\nDest filename: C:\\a\\two.dll\n").Read();
            Assert.Equal((2, false, false), (half.Files, half.Service, half.Succeeded));

            var done = WithLog("Dest filename: C:\\a\\one.exe\n-- Run entry --\nInstallation process succeeded.\n").Read();
            Assert.Equal((1, true, true), (done.Files, done.Service, done.Succeeded));
        }

        [Fact]
        public void ClassifyReadsWhyTheInstallFailed()
        {
            foreach (var busy in new[] { "renbevan-busy", "Setup could not be shut down the application",
                "DeleteFile failed; code 32.", "The process cannot access the file because it is being used by another process." })
                Assert.Equal(Engine.Failure.Busy, WithLog(busy).Classify());

            foreach (var disk in new[] { "Setup requires at least 400 MB of free space", "CopyFile failed; code 112." })
                Assert.Equal(Engine.Failure.Disk, WithLog(disk).Classify());

            Assert.Equal(Engine.Failure.Generic, WithLog("Access is denied.").Classify());
            Assert.Equal(Engine.Failure.Generic, new Engine().Classify());
        }

        [Fact]
        public void VpnWasOnOnlyWhenTheInstallerSaysSo()
        {
            Assert.True(WithLog("renbevan: vpn was on\n").VpnWasOn());
            Assert.False(WithLog("renbevan: VPN WAS ON\n").VpnWasOn());
            Assert.False(new Engine().VpnWasOn());
        }

        [Fact]
        public void SilentInstallWithNoEngineInsideExitsOne()
        {
            Assert.False(Engine.Embedded);
            Assert.Equal(1, Engine.RunSilent(new[] { "/VERYSILENT" }));
        }
    }
}
