/*
 * Runs the statistics client's consent, beat, forget, refusal and kill paths against FakeWorker, a
 * local server that records each request and can be scripted to answer. Every test gets its own
 * data folder, settings, server and StatsClient. The constructor wires the transport, a Background
 * that runs the work inline, saving and the settings kill switch, and only then calls Start.
 * Dispose stops the server and deletes the folder.
 */
using System;
using System.IO;
using Xunit;
using ZoneModStudio.Core.Index;
using ZoneModStudio.Core.Safety;
using ZoneModStudio.Stats;

namespace ZoneModStudio.Tests {
    // Against the library's loopback stand-in of the statistics server (FakeWorker), through
    // StatsClient made as MainVm.MakeStats makes it; the posts run at once instead of on a task.
    public class StatsTests : IDisposable {
        readonly string dir = Path.Combine(Path.GetTempPath(), "zms-stats-" + Guid.NewGuid().ToString("N"));
        readonly FakeWorker w = FakeWorker.Start();
        readonly Settings s;
        readonly StatsClient c;

        public StatsTests() {
            s = Settings.Load(DataRoots.Resolve(dir));
            c = new StatsClient(new StatsStore(s.Data));
            // The worker's own URL with a trailing slash, so requests go only to this test's
            // server.
            c.Transport = StatsEndpoint.Choose(w.Url + "/", false, false, null, n => { });
            // The work runs on the calling thread, so everything a Tick or a Forget does has
            // happened when the next assert runs.
            c.Background = a => a();
            c.Save = s.Save;
            // Lets the client read the kill flag back from the settings on disk; the statsOff test
            // relies on it.
            c.DiskKill = s.PullKill;
            c.Start();
        }

        /// <summary>
        /// A folder still in use is left behind rather than failing the test.
        /// </summary>
        public void Dispose() { w.Dispose(); try { Directory.Delete(dir, true); } catch (IOException) { } }

        // Consent plans the first beat five seconds ahead; the clock is moved past it.
        void YesAndTick() { Assert.True(c.Yes()); c.Now = () => DateTime.UtcNow.AddSeconds(10); c.Tick(); }

        [Fact]
        public void A_beat_after_consent_is_recorded_and_a_forget_clears_it() {
            Assert.Equal(0, w.Count(StatsInfo.BeatPath));   // nothing before "yes"
            YesAndTick();
            string id = c.Store.Id;
            Assert.Equal("ok", c.State);
            Assert.True(w.Knows(id));
            // The beat's body carries the same id the store keeps.
            Assert.Contains("\"id\":\"" + id + "\"", w.LastTo(StatsInfo.BeatPath).Body);
            StatsAnswer got = null;
            // The answer arrives through the callback, and with inline Background it is already
            // set on the next line.
            c.Forget(a => got = a);
            Assert.Equal(StatsKind.Ok, got.Kind);
            Assert.False(w.Knows(id));
            Assert.Null(c.Store.Id);
            Assert.Null(c.Store.ForgetPending);
        }

        [Fact]
        public void Refused_answers_stop_the_beats_and_keep_the_refused_forget() {
            // Every request is answered 400 with an error body.
            w.Script = r => FakeWorker.Json(400, "{\"ok\":false,\"error\":\"bad_field\",\"field\":\"id\"}");
            YesAndTick();
            Assert.Equal("stopped", c.State);
            // Poke and Tick would send a beat if the client were still running; the count staying
            // at 1 shows it stopped after the first refusal.
            c.Poke(); c.Tick();
            Assert.Equal(1, w.Count(StatsInfo.BeatPath));
            string id = c.Store.Id;
            StatsAnswer got = null;
            c.Forget(a => got = a);
            Assert.True(got.Refusal);
            // The refused forget keeps the id it was refused for.
            Assert.Equal(id, c.Store.ForgetRefused);
            Assert.Null(c.Store.ForgetPending);   // not retried at the next start
        }

        [Fact]
        public void A_message_over_1024_bytes_is_refused_before_it_is_sent() {
            // 510 two-byte letters: under 1024 characters, over 1024 bytes.
            StatsAnswer a = c.Transport.Post(StatsInfo.BeatPath, "{\"v\":1,\"x\":\"" + new string('ї', 510) + "\"}");
            Assert.Equal(StatsKind.Stop, a.Kind);
            // Status 0: the refusal comes before any request, which the empty request list
            // confirms.
            Assert.Equal(0, a.Status);
            Assert.Empty(w.Requests);
        }

        [Fact]
        public void StatsOff_written_to_the_settings_file_stops_the_sending() {
            Assert.True(c.Yes());
            // Written straight to the file after consent, not through Settings, so the flag is
            // picked up from disk at the next Tick.
            File.WriteAllText(DataRoots.Resolve(dir).SettingsFile, "{\"statsOff\":true}");
            c.Now = () => DateTime.UtcNow.AddSeconds(10);
            c.Tick();
            Assert.Equal("killed", c.State);
            Assert.Empty(w.Requests);
        }
    }
}
