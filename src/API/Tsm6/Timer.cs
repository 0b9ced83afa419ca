/*
 * Logs request step times through Serilog at Debug level; each line shows the time since the
 * previous Log call, or since the Timer was created.
 */
using System.Collections.Generic;
using Serilog;
using System.Diagnostics;
using System.Linq;

namespace TsmWebService.API.Tsm6 
{
    public class Timer 
    {
        private Stopwatch _stopwatch;
        private double _last;
        private string _id;
        /// <summary>
        /// Computed from raw ticks so that fractions of a millisecond are kept.
        /// </summary>
        public double ElapsedMilliseconds { get { return (double)_stopwatch.ElapsedTicks / Stopwatch.Frequency * 1000; } }
        public Timer(string id) 
        {
            _id = id;
            _stopwatch = Stopwatch.StartNew();
            _last = ElapsedMilliseconds;
            Serilog.Log.Logger.Debug("{0} Started", _id);
        }

        public void Log(string note, params object[] args)
        {
            var current = ElapsedMilliseconds;
            var label = _id;
            var time = current - _last;

            var newArgs = new List<object>();
            // The template mixes named and numbered holes, so Serilog binds arguments in order of
            // appearance: label and time must lead newArgs, followed by the caller's args.
            note = "{label} {time,8:F3} " + note;
            newArgs.Add(label);
            newArgs.Add(time);
            newArgs.AddRange(args);

            Serilog.Log.Logger.Debug(note, newArgs.ToArray());
            // Moving the mark makes each line a step time rather than a running total.
            _last = current;
        }
    }
}
