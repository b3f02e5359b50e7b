/*
 * Tests of the bell scheduler. Two tests add a bell due two seconds ahead, start the real timer
 * and poll AudioEngine for that bell; a third checks GetNextAlarm on fixed times and lists,
 * without any timer.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using TimbreEscolar;
using Xunit;

namespace TimbreEscolar.Tests
{
    public class SchedulerTests
    {
        /// <summary>
        /// Adds a bell of the active profile two seconds from now, runs the scheduler for a few
        /// seconds and tells whether that bell was playing.
        /// </summary>
        private static bool BellRingsSoon()
        {
            // Two seconds ahead keeps the ring time after Scheduler.Start sets its last check, so
            // the next ticks pick it up.
            DateTime ringAt = DateTime.Now.AddSeconds(2);
            var bell = Database.CreateAlarm(new Alarm
            {
                name = "Prueba",
                time = ringAt.ToString("HH:mm:ss"),
                days = new List<int> { Scheduler.GetIsoDayOfWeek(ringAt) },
                enabled = true,
                audioId = "audio_timbre_clasico"
            });
            Scheduler.Start();
            try
            {
                // 25 polls of 200 ms give about five seconds for the bell to start.
                for (int i = 0; i < 25; i++)
                {
                    Thread.Sleep(200);
                    var status = AudioEngine.GetStatus();
                    if (status.isPlaying && status.currentAlarmId == bell.id) return true;
                }
                return false;
            }
            finally
            {
                // Stopping both in finally keeps a running timer or sound from leaking into later
                // tests.
                Scheduler.Stop();
                AudioEngine.Stop();
            }
        }

        [Fact]
        public void BellOfTheActiveProfileRingsAtItsTime()
        {
            TestServer.Reset();
            Assert.True(BellRingsSoon());
            Assert.Contains(Database.GetRecentLogs(5), l => l.action == "ALARM_AUTO" && l.username == "system");
        }

        [Fact]
        public void NoBellRingsWhilePausedOrOnAHoliday()
        {
            TestServer.Reset();
            Database.UpdateSystemSettings(null, false);
            Assert.False(BellRingsSoon());

            // A second Reset so that the holiday case starts from fresh settings, not the paused
            // ones.
            TestServer.Reset();
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            Database.CreateHoliday("Puente", today, today);
            Assert.False(BellRingsSoon());
        }

        [Fact]
        public void NextBellLooksAheadOverDaysAndSkipsDisabledOnes()
        {
            var fridayEvening = new DateTime(2026, 12, 11, 18, 0, 0);
            Assert.Equal(5, Scheduler.GetIsoDayOfWeek(fridayEvening));
            // Two days after the Friday is Sunday, numbered 7 rather than .NET's 0.
            Assert.Equal(7, Scheduler.GetIsoDayOfWeek(fridayEvening.AddDays(2)));

            var weekdays = new Alarm { id = "lv", name = "Entrada", time = "9:00", days = new List<int> { 1, 2, 3, 4, 5 } };
            var disabled = new Alarm { id = "off", name = "Apagado", time = "20:00", enabled = false, days = new List<int> { 5 } };
            var wednesday = new Alarm { id = "mx", name = "Miércoles", time = "08:00:00", days = new List<int> { 3 } };

            var next = Scheduler.GetNextAlarm(fridayEvening, new List<Alarm> { wednesday, disabled, weekdays });
            Assert.Equal("lv", next.id);
            Assert.Equal("Entrada", next.name);
            Assert.Equal("09:00:00", next.time);
            // From Friday 18:00 the weekday bell next rings on Monday at 09:00, 63 hours later.
            // The Wednesday bell comes later and the disabled one is skipped.
            Assert.Equal((int)TimeSpan.FromHours(63).TotalSeconds, next.secondsUntil);

            Assert.Null(Scheduler.GetNextAlarm(fridayEvening, new List<Alarm>()));
            // A list holding only a disabled bell gives null, as an empty list does.
            Assert.Null(Scheduler.GetNextAlarm(fridayEvening, new List<Alarm> { disabled }));
        }
    }
}
