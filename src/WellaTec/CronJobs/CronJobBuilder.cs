/*
 * Fluent wrapper around a Quartz TriggerBuilder. The public methods set the start time or a simple
 * schedule and return the same instance for chaining. Setting the identity and building the
 * trigger are internal, so only this assembly, for example the scheduler, names and finishes the
 * trigger.
 */
using Quartz;

namespace WellaTec.CronJobs
{
    public class CronJobBuilder
    {
        private readonly TriggerBuilder _triggerBuilder;

        /// <summary>
        /// Private, so instances come only from Create, each with its own fresh TriggerBuilder.
        /// </summary>
        private CronJobBuilder()
        {
            _triggerBuilder = TriggerBuilder.Create();
        }

        public static CronJobBuilder Create() => new CronJobBuilder();

        public CronJobBuilder StartAt(DateTimeOffset startTimeUtc)
        {
            _triggerBuilder.StartAt(startTimeUtc);
            return this;
        }

        public CronJobBuilder StartNow()
        {
            _triggerBuilder.StartNow();
            return this;
        }

        public CronJobBuilder WithSimpleSchedule(Action<SimpleScheduleBuilder> action)
        {
            _triggerBuilder.WithSimpleSchedule(action);
            return this;
        }

        internal CronJobBuilder WithIdentity(string name, string group)
        {
            _triggerBuilder.WithIdentity(name, group);
            return this;
        }

        internal ITrigger Build()
        {
            return _triggerBuilder.Build();
        }
    }
}
