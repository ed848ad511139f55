using System;
using System.Linq;
using Welbetor.LS.ICM.Model.ViewModels.R104;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Xunit;

namespace ICM.Tests.Model
{
    /// <summary>
    /// The time-lapse total shown beside the protocol (TimelapseInfoViewModel.Duration): the
    /// interval times the iterations, with the interval changing at each event's time point, as
    /// the info view builds it from the protocol's TimelapsSetting. Neither the info view nor the
    /// time-lapse condition's event list runs under Mono (the view's time span converter is a
    /// PresentationFramework IValueConverter, and the condition's event handler posts to the WPF
    /// dispatcher), so the test builds the events as GetDurationStr does and calls the total both use.
    /// </summary>
    public class TimelapseDurationTests
    {
        private static TimeSpan Duration(TimelapsSetting setting, out ChangeIntervalEvent[] events)
        {
            events = setting.TimelapsEventList.Select(e => new ChangeIntervalEvent(e)).ToArray();
            return TimelapseConditionViewModel.GetDucationAndUpdateChangeIntervalEventTime(setting.Interval, setting.Iteration, events);
        }

        [Fact]
        public void IntervalChangingAtATimePointSplitsTheTotal()
        {
            var setting = new TimelapsSetting { Interval = TimeSpan.FromSeconds(10), Iteration = 10 };
            setting.TimelapsEventList.Add(new TimelapsEvent { NumberTrigger = 4, ChangingInterval = TimeSpan.FromSeconds(60) });

            ChangeIntervalEvent[] events;
            TimeSpan total = Duration(setting, out events);

            // Three 10 s intervals before time point 4, then seven of 60 s.
            Assert.Equal(TimeSpan.FromSeconds(3 * 10 + 7 * 60), total);
            Assert.Equal(TimeSpan.FromSeconds(30), events[0].PastTime);
        }

        [Fact]
        public void AnEventPastTheLastTimePointLeavesTheTotalAtTheBaseInterval()
        {
            var setting = new TimelapsSetting { Interval = TimeSpan.FromSeconds(10), Iteration = 10 };
            setting.TimelapsEventList.Add(new TimelapsEvent { NumberTrigger = 20, ChangingInterval = TimeSpan.FromSeconds(60) });

            ChangeIntervalEvent[] events;
            TimeSpan total = Duration(setting, out events);

            Assert.Equal(TimeSpan.FromSeconds(100), total);
            Assert.Equal(TimeSpan.FromSeconds(190), events[0].PastTime);
        }
    }
}
