/*
 * Checks two InstGlobal parts: saving sign-in data under a product's registry key, and
 * DefaultEventQueue running queued actions in order.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using InstGlobal;
using InstGlobal.Queues;
using InstGlobal.UserAuth;
using Xunit;

namespace Installer.Tests
{
    public class InstGlobalTests : TestBase
    {
        [Fact]
        public void UserAuthInfoStoresLoginAndHashInTheProductKey()
        {
            // A registered version creates the product key, but with no sign-in saved yet the
            // lookup still gives null.
            RegisterVersion("7.0.0.0", Root);
            Assert.Null(UserAuthInfo.GetAuthInfoFromRegistry("CyneRex", "EN", "ZenvalorPoster"));

            UserAuthInfo.StoreAuthInfoToRegistry("CyneRex", "EN", "ZenvalorPoster",
                new User { Login = "user@example.com", Password = "secret", PasswordHash = "abc123" });

            var user = UserAuthInfo.GetAuthInfoFromRegistry("CyneRex", "EN", "ZenvalorPoster");
            Assert.Equal("user@example.com", user.Login);
            Assert.Equal("abc123", user.PasswordHash);
            // Only the hash is expected back; the plain password is not kept.
            Assert.Null(user.Password);
        }

        [Fact]
        public void EventQueueRunsActionsInOrderAlsoAfterOneThrows()
        {
            var queue = new DefaultEventQueue("TestQueue", 10);
            var done = new List<int>();
            var finished = new ManualResetEventSlim();
            queue.Enqueue(() => done.Add(1));
            queue.Enqueue(() => throw new InvalidOperationException("test"));
            // If actions ran at the same time, the sleep would let action 3 finish before action
            // 2, so the order check also shows they run one at a time.
            queue.Enqueue(() => { Thread.Sleep(50); done.Add(2); });
            queue.Enqueue(() => { done.Add(3); finished.Set(); });

            // Waits at most 5 seconds for the last action, which signals that the queue got past
            // the throwing one.
            Assert.True(finished.Wait(5000));
            Assert.Equal(new[] { 1, 2, 3 }, done);
        }
    }
}
