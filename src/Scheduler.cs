using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace TimbreEscolar
{
    /// <summary>
    /// Rings the active profile's bells on their days and times. A background timer checks about
    /// twice a second and rings every bell whose time fell after the previous check and at or
    /// before now, so no bell is missed between two checks nor rung twice.
    /// </summary>
    public static class Scheduler
    {
        private static readonly object _tickLock = new object();
        private static Timer _timer;
        private static DateTime _lastCheck;

        public static void Start()
        {
            lock (_tickLock)
            {
                _lastCheck = DateTime.Now;
                _timer = new Timer(OnTick, null, 500, 500);
            }
            Console.WriteLine("[Scheduler] Programador de timbres iniciado.");
        }

        public static void Stop()
        {
            lock (_tickLock)
            {
                if (_timer != null) _timer.Dispose();
                _timer = null;
            }
        }

        /// <summary>
        /// ISO numbering, as bells store their days: 1 = Monday … 7 = Sunday.
        /// </summary>
        public static int GetIsoDayOfWeek(DateTime date)
        {
            return date.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)date.DayOfWeek;
        }

        /// <summary>
        /// The enabled bell of the list that rings first after now, within the next seven days;
        /// null when none will ring.
        /// </summary>
        public static NextAlarmInfo GetNextAlarm(DateTime now, List<Alarm> alarms)
        {
            Alarm best = null;
            DateTime bestTime = DateTime.MaxValue;
            foreach (var alarm in alarms ?? new List<Alarm>())
            {
                DateTime? ring = NextRingAfter(alarm, now);
                if (ring.HasValue && ring.Value < bestTime)
                {
                    best = alarm;
                    bestTime = ring.Value;
                }
            }
            if (best == null) return null;
            return new NextAlarmInfo
            {
                id = best.id,
                name = best.name,
                time = Database.NormalizeTime(best.time),
                secondsUntil = (int)(bestTime - now).TotalSeconds
            };
        }

        /// <summary>
        /// First ring of an enabled bell strictly after the given moment, looking from that day up
        /// to the same weekday one week later; null for a disabled bell or one with no days.
        /// </summary>
        private static DateTime? NextRingAfter(Alarm alarm, DateTime after)
        {
            if (alarm == null || !alarm.enabled || alarm.days == null) return null;
            TimeSpan time = TimeSpan.ParseExact(Database.NormalizeTime(alarm.time), @"hh\:mm\:ss", CultureInfo.InvariantCulture);
            for (int offset = 0; offset <= 7; offset++)
            {
                DateTime day = after.Date.AddDays(offset);
                DateTime ring = day + time;
                if (ring > after && alarm.days.Contains(GetIsoDayOfWeek(day))) return ring;
            }
            return null;
        }

        private static void OnTick(object state)
        {
            // A slow tick is not run twice at once; the next tick takes over from _lastCheck.
            if (!Monitor.TryEnter(_tickLock)) return;
            try
            {
                if (_timer == null) return;
                DateTime now = DateTime.Now;
                DateTime previous = _lastCheck;
                _lastCheck = now;

                bool enabled, isHoliday;
                string profileId, profileName, holidayName;
                List<Alarm> alarms;
                Database.GetStatusSnapshot(out enabled, out profileId, out profileName, out isHoliday, out holidayName, out alarms);
                if (!enabled || isHoliday) return;

                foreach (var alarm in alarms)
                {
                    DateTime? ring = NextRingAfter(alarm, previous);
                    if (ring.HasValue && ring.Value <= now) Ring(alarm);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Scheduler] Error comprobando horarios: " + ex.Message);
            }
            finally
            {
                Monitor.Exit(_tickLock);
            }
        }

        private static void Ring(Alarm alarm)
        {
            string error;
            if (AudioEngine.TriggerAlarm(alarm, null, out error))
            {
                Console.WriteLine("[Scheduler] Sonando timbre '" + alarm.name + "' (" + alarm.time + ")");
                Database.AddAuditLog("system", "system", "ALARM_AUTO", "Timbre programado '" + alarm.name + "' (" + alarm.time + ")", "127.0.0.1");
            }
            else
            {
                Console.WriteLine("[Scheduler] No se pudo sonar el timbre '" + alarm.name + "': " + error);
                Database.AddAuditLog("system", "system", "ALARM_AUTO_FAIL", "Fallo del timbre programado '" + alarm.name + "': " + error, "127.0.0.1");
            }
        }
    }
}
