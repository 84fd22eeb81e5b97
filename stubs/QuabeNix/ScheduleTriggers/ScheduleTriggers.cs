// Replacement of the maker's QuabeNix framework: schedule triggers, stored as XML.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace QuabeNix.ScheduleTriggers
{
    public abstract class ScheduleTrigger
    {
        public bool IsEnabled { get; set; } = true;

        public DateTime StartDateTime { get; set; }

        public bool EndDateTimeIsEnabled { get; set; }

        public DateTime EndDateTime { get; set; }

        /// <summary>
        /// The first time at or after the given one at which the trigger fires; null for triggers
        /// that do not fire on time.
        /// </summary>
        internal virtual DateTime? GetNextRunTime(DateTime after) => null;

        internal virtual void Read(XElement element)
        {
            IsEnabled = (bool?)element.Attribute("IsEnabled") ?? true;
            StartDateTime = ReadDate(element, "Start") ?? DateTime.MinValue;
            var end = ReadDate(element, "End");
            EndDateTimeIsEnabled = end.HasValue;
            EndDateTime = end ?? DateTime.MaxValue;
        }

        protected static DateTime? ReadDate(XElement element, string name)
        {
            var text = (string)element.Attribute(name);
            return string.IsNullOrEmpty(text) ? (DateTime?)null : DateTime.Parse(text, CultureInfo.InvariantCulture);
        }

        protected static TimeSpan? ReadTimeSpan(XElement element, string name)
        {
            var text = (string)element.Attribute(name);
            return string.IsNullOrEmpty(text) ? (TimeSpan?)null : TimeSpan.Parse(text, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Fires at StartDateTime and then every Interval; without an interval it fires once.
    /// </summary>
    public sealed class TimeTrigger : ScheduleTrigger
    {
        public TimeSpan? Interval { get; set; }

        internal override DateTime? GetNextRunTime(DateTime after)
        {
            DateTime next;
            if (after <= StartDateTime)
            {
                next = StartDateTime;
            }
            else if (Interval.HasValue && Interval.Value > TimeSpan.Zero)
            {
                // Whole ticks: a double loses precision over long spans and can land before after.
                var intervals = ((after - StartDateTime).Ticks + Interval.Value.Ticks - 1) / Interval.Value.Ticks;
                next = StartDateTime + TimeSpan.FromTicks(intervals * Interval.Value.Ticks);
            }
            else
            {
                return null;
            }
            return EndDateTimeIsEnabled && next > EndDateTime ? (DateTime?)null : next;
        }

        internal override void Read(XElement element)
        {
            base.Read(element);
            Interval = ReadTimeSpan(element, "Interval");
        }
    }

    /// <summary>
    /// Fires for computers that came online.
    /// </summary>
    public sealed class HeartbeatTrigger : ScheduleTrigger
    {
    }

    public sealed class ScheduleTriggerCollection
    {
        public IEnumerable<ScheduleTrigger> Items { get; }

        private ScheduleTriggerCollection(IEnumerable<ScheduleTrigger> items)
        {
            Items = items.ToList();
        }

        /// <summary>
        /// The earliest next run time at or after the given time among the enabled triggers, or
        /// null.
        /// </summary>
        public DateTime? GetNextRunTime(DateTime from) =>
            Items.Where(item => item.IsEnabled).Select(item => item.GetNextRunTime(from)).Where(item => item.HasValue).Min();

        /// <summary>
        /// Reads triggers stored as &lt;ScheduleTriggers&gt; with one element per trigger, named
        /// after its class.
        /// </summary>
        public static ScheduleTriggerCollection Parse(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
            {
                return new ScheduleTriggerCollection(Enumerable.Empty<ScheduleTrigger>());
            }
            var types = typeof(ScheduleTrigger).Assembly.GetTypes()
                .Where(type => !type.IsAbstract && typeof(ScheduleTrigger).IsAssignableFrom(type))
                .ToDictionary(type => type.Name);
            var items = XElement.Parse(xml).Elements().Select(element =>
            {
                if (!types.TryGetValue(element.Name.LocalName, out var type))
                {
                    throw new FormatException("Unknown schedule trigger " + element.Name.LocalName);
                }
                var trigger = (ScheduleTrigger)Activator.CreateInstance(type, true);
                trigger.Read(element);
                return trigger;
            });
            return new ScheduleTriggerCollection(items);
        }
    }
}
