/*
 * Covers how the add-in handles a job ticket: revit_test reports version, build, user and sign-in
 * state, an unknown type fails, and a HALO_JOB path to a missing ticket leaves Revit in normal UI
 * mode until it is told to quit.
 */
using System.Collections.Generic;
using Xunit;

namespace Halo.Tests
{
    public class JobModeTests
    {
        [Fact]
        public void RevitTestReportsTheSignedInUser()
        {
            // With REVIT_STANDIN_USER set, the detail reports that user and signed_in=1.
            var r = RevitProcess.Result(RevitProcess.Job("type=revit_test\n", new Dictionary<string, string> { { "REVIT_STANDIN_USER", "kim.lee" } }));
            Assert.Equal("ok", r[0]);
            Assert.Equal("version=2024;build=24.0.0.0-standin;user=kim.lee;signed_in=1", r[2]);
        }

        [Fact]
        public void RevitTestFailsWhenNotSignedIn()
        {
            // Without a user in the environment, the sign-in step records the failure in the
            // progress text.
            string progress = RevitProcess.Job("type=revit_test\n");
            Assert.Contains("\tSTEP\tAutodesk sign-in\tNot signed in to Autodesk in Revit", progress);
            var r = RevitProcess.Result(progress);
            Assert.Equal("failed", r[0]);
            Assert.Contains("isn't signed in to Autodesk", r[1]);
            Assert.EndsWith(";signed_in=0", r[2]);
        }

        [Fact]
        public void AnUnknownJobTypeFails()
        {
            var r = RevitProcess.Result(RevitProcess.Job("type=nonsense\n"));
            // An unknown type fails with the type echoed in the message and an empty detail.
            Assert.Equal(new[] { "failed", "This add-in doesn't know the job type 'nonsense'", "" }, r);
        }

        [Fact]
        public void WithoutATicketRevitStartsTheUiAndRunsUntilQuit()
        {
            // The ticket path doesn't exist, so the add-in must not treat the start as a job.
            using (var r = new RevitProcess(new Dictionary<string, string> { { "HALO_JOB", "/no/such/ticket.txt" } }))
            {
                r.WaitFor("started: Succeeded");
                Assert.Contains("Tab K & O", r.Do("ribbon", "Panel K & O"));
                // A pause of 0.8 s gives Revit time to close if it were wrongly running a job; it
                // must still be alive.
                System.Threading.Thread.Sleep(800);
                Assert.False(r.HasExited);
                r.Do("quit", "Revit closed");
            }
        }
    }
}
