/*
 * Tests of BinaryBuffers' password-based encryption round trip, and of TimedLock reporting the
 * lock owner's stack after a timeout.
 */
using System.Security.Cryptography;
using System.Text;

namespace PelnoZa.Client.Common.Tests;

public class SecurityAndLockTests
{
    [Fact]
    public void BinaryBuffers_DecryptGivesBackTheJson_OnlyWithTheSamePassword()
    {
        var encrypted = BinaryBuffers.Encrypt("bearer-token", "password", "salt");

        // Decrypt gives the JSON text, so the string comes back in quotes.
        Assert.Equal("\"bearer-token\"", Encoding.UTF8.GetString(BinaryBuffers.Decrypt(encrypted, "password", "salt")));
        Assert.ThrowsAny<CryptographicException>(() => BinaryBuffers.Decrypt(encrypted, "another password", "salt"));
    }

    [Fact]
    public void TimedLock_WaiterTimesOut_AndGetsTheOwnersStackOnceItReleases()
    {
        var target = new object();
        Exception? waiterException = null;
        // The waiter tries the same lock while the test thread holds it, and Record.Exception
        // keeps the LockTimeoutException it gets.
        var waiter = new Thread(() => waiterException = Record.Exception(() => TimedLock.Lock(target)));
        using (TimedLock.Lock(target))
        {
            waiter.Start();
            // Joining before leaving the using block keeps the lock held for the waiter's whole
            // wait.
            waiter.Join();
        }

        // GetBlockingStackTrace waits up to 1000 ms for the owner's stack, which is captured once
        // the owner has released.
        var stackTrace = Assert.IsType<LockTimeoutException>(waiterException).GetBlockingStackTrace(1000);

        Assert.NotNull(stackTrace);
        Assert.Contains(nameof(TimedLock_WaiterTimesOut_AndGetsTheOwnersStackOnceItReleases), stackTrace.ToString());
        // Taking and releasing the lock again shows that it was freed.
        using (TimedLock.Lock(target))
        {
        }
    }
}
