using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Quartz.Spi;

namespace WellaTec.CronJobs
{
    /// <summary>
    /// Creates each job from the application's services, so a job's constructor dependencies are
    /// resolved and the job class needs no registration of its own.
    /// </summary>
    public class JobFactory : IJobFactory
    {
        private readonly IServiceProvider _serviceProvider;

        public JobFactory(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
        {
            return (IJob)ActivatorUtilities.CreateInstance(_serviceProvider, bundle.JobDetail.JobType);
        }

        public void ReturnJob(IJob job)
        {
            (job as IDisposable)?.Dispose();
        }
    }
}
