/*
 * Schedules a Quartz job of type T. It resolves the scheduler factory and job factory from the
 * service provider, registers the job under a name and group, and starts the scheduler.
 */
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Quartz.Spi;

namespace WellaTec.CronJobs
{
    public class CronJobScheduler
    {
        public static async Task ScheduleJob<T>(string name, string group, CronJobBuilder cronJobBuilder, IServiceProvider serviceProvider) where T : IJob
        {
            ISchedulerFactory schedulerFactory = serviceProvider.GetRequiredService<ISchedulerFactory>();
            IJobFactory jobFactory = serviceProvider.GetRequiredService<IJobFactory>();

            IScheduler scheduler = await schedulerFactory.GetScheduler();
            // The scheduler then creates instances of T through the job factory taken from the
            // service provider.
            scheduler.JobFactory = jobFactory;

            IJobDetail job = JobBuilder.Create<T>()
                .WithIdentity(name, group)
                .Build();
            
            // The trigger gets the same name and group as the job it fires.
            await scheduler.ScheduleJob(job, cronJobBuilder.WithIdentity(name, group).Build());
            await scheduler.Start();
        }
    }
}
