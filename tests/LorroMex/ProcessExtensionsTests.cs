/*
 * Starts a one-second sleep process and checks that AwaitExit completes with the process exited,
 * within a 60-second limit.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Xunit;

namespace Tests.LorroMex
{
    public class ProcessExtensionsTests
    {
        [Fact]
        public async Task AwaitExitCompletesWhenTheProcessExits()
        {
            using (var process = Process.Start("sleep", "1"))
            {
                await process.AwaitExit(TimeSpan.FromSeconds(60));

                Assert.True(process.HasExited);
            }
        }
    }
}
