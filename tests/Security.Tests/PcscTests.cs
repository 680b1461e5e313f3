/*
 * Tests of the PC/SC stand-in through the machine's pcscd: the vpcd virtual reader is listed by a
 * context and by the reader-list monitor.
 */
using PCSC;
using PCSC.Monitoring;
using Xunit;

namespace Security.Tests
{
    public class PcscTests
    {
        private const string VpcdReader = "Virtual PCD 00 00";

        [Fact]
        public void ContextListsTheVpcdReader()
        {
            using var context = ContextFactory.Instance.Establish(SCardScope.System);

            Assert.True(context.IsValid());
            Assert.Contains(VpcdReader, context.GetReaders());
        }

        [Fact]
        public async Task DeviceMonitorReportsTheVpcdReaderWhenInitialized()
        {
            var initialized = new TaskCompletionSource<string[]>();
            using var monitor = DeviceMonitorFactory.Instance.Create(SCardScope.System);
            monitor.Initialized += (sender, e) => initialized.TrySetResult(e.AllReaders.ToArray());

            monitor.Start();

            Assert.Contains(VpcdReader, await initialized.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }
    }
}
