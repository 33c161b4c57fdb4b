/*
 * Runs a local LicenceService and calls the client both directly and through its event-based async
 * method, checking that each refuses the key.
 */
using System.Threading;
using FenbeRio.ValidateNorvavexPlus;
using Stubs.Licence;
using Xunit;

namespace FenbeRio.Tests
{
    public class LicenceTests
    {
        [Fact]
        public void ValidateAndValidateAsyncAreRefusedByTheService()
        {
            using (new LicenceService(Properties.Settings.Default.PriroLor_ValidateNorvavexPlus_ValidateNorvavexPlus))
            {
                ValidateNorvavexPlus.ValidateNorvavexPlus client = new ValidateNorvavexPlus.ValidateNorvavexPlus();
                Assert.False(client.Validate("ANY-KEY", "CPU0"));

                ValidateCompletedEventArgs completed = null;
                ManualResetEvent done = new ManualResetEvent(false);
                // The handler is attached before ValidateAsync so the completion cannot be missed,
                // and it sets the event the wait blocks on.
                client.ValidateCompleted += (sender, e) => { completed = e; done.Set(); };
                client.ValidateAsync("ANY-KEY", "CPU0");
                // WaitOne returns false after ten seconds without completion, failing the test
                // instead of hanging.
                Assert.True(done.WaitOne(10000));
                Assert.Null(completed.Error);
                Assert.False(completed.Result);
            }
        }
    }
}
